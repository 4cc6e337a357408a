/*
 * Detects the WebView2 runtime and can install it. InstallSilently downloads the bootstrapper,
 * runs it without a window, blocks until setup exits, and then checks the runtime again.
 */
using System.Diagnostics;
using System.Net.Http;
using Microsoft.Web.WebView2.Core;

namespace BravoMex;

/// <summary>Checks for Microsoft's Edge WebView2 runtime and installs it with the evergreen bootstrapper.</summary>
public static class WebView2RuntimeInstaller
{
    public const string BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    public static bool IsInstalled()
    {
        // Any exception from the version probe counts as "not installed".
        try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch { return false; }
    }

    /// <summary>Downloads the bootstrapper to a temporary file and runs it silently; any failure throws.</summary>
    public static void InstallSilently()
    {
        var setup = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
        {
            // Blocks on the asynchronous download; a network failure or the five-minute timeout
            // throws before any setup runs.
            File.WriteAllBytes(setup, http.GetByteArrayAsync(BootstrapperUrl).GetAwaiter().GetResult());
        }
        try
        {
            using var process = Process.Start(new ProcessStartInfo(setup, "/silent /install") { UseShellExecute = false, CreateNoWindow = true })
                ?? throw new InvalidOperationException(setup);
            process.WaitForExit();
            // A non-zero exit code and a runtime that is still absent afterwards both throw; the
            // finally block still deletes the downloaded setup.
            if (process.ExitCode != 0) throw new InvalidOperationException($"WebView2 setup exit code {process.ExitCode}.");
            if (!IsInstalled()) throw new InvalidOperationException("WebView2 Runtime is still missing after setup.");
        }
        finally
        {
            // An IOException from the delete is swallowed, so it cannot replace the install
            // outcome or its exception.
            try { File.Delete(setup); } catch (IOException) { }
        }
    }
}
