using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BravoMex;

/// <summary>
/// Hands a URL to the system browser. Windows opens it through the shell; elsewhere (Mono) the
/// shell-execute path cannot start anything, so xdg-open gets it.
/// </summary>
public static class Browser
{
    public static void Open(string url)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        else
            Process.Start(new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false });
    }
}

internal static class NativeMethods
{
    private const int EM_SETCUEBANNER = 0x1501;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    /// <summary>The grey placeholder text of a TextBox (.NET Framework has no PlaceholderText).</summary>
    public static void SetCueBanner(TextBox box, string text)
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        box.HandleCreated += (s, e) => SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, text);
    }
}
