/*
 * Starts one local server process for the whole test run and aims the program's tile, elevation
 * and other service addresses at it through environment variables. The static constructor starts
 * the server before loading credentials, because the server writes the settings file those
 * credentials are read from. RunProgram launches the built program under mono and collects its
 * output. Private and Call reach non-public editor members by reflection. FakeServer is a small
 * in-process HTTP listener whose answers each test supplies.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using BravoMex;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BravoMex.Tests;

/// <summary>
/// Runs stubs/standin_server.py on a free loopback port for the whole test run, writes its settings
/// next to the program (as stubs/run.sh does) and points the program's fixed addresses at it.
/// </summary>
public static class StandIn
{
    public static readonly string Root = FindRoot();
    private static Process? s_server;
    public static string BaseUrl { get; private set; } = "";
    public static readonly SupabaseCredentials Credentials;
    /// <summary>
    /// A unique file per run keeps this run's server state apart from other runs.
    /// </summary>
    private static readonly string StateFile = Path.Combine(Path.GetTempPath(), "norrimex-standin-" + Guid.NewGuid().ToString("N") + ".json");

    static StandIn()
    {
        // Start runs first: the server writes the settings that Load reads next.
        Start();
        Credentials = SupabaseCredentials.Load();
        // Stops the server when the test host exits; errors are ignored because the process may
        // already have ended.
        AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { s_server?.Kill(); } catch { } };
    }

    /// <summary>
    /// Walks up from the build output until it reaches a folder that holds stubs/standin_server.py.
    /// </summary>
    private static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "standin_server.py"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    /// <summary>
    /// Port 0 lets the server pick a free port; Stop and the later Start(port) reuse the old port
    /// so the addresses already set stay valid.
    /// </summary>
    public static void Start(int port = 0)
    {
        var info = new ProcessStartInfo("python3", $"\"{Path.Combine(Root, "stubs", "standin_server.py")}\" --port {port} --state \"{StateFile}\" --parent {Process.GetCurrentProcess().Id} --write-settings \"{AppContext.BaseDirectory.TrimEnd('/')}\"")
        { UseShellExecute = false, RedirectStandardOutput = true };
        s_server = Process.Start(info)!;
        // The server's first line of output is read as its ready line, and the port is taken from
        // its second space-separated word.
        var ready = s_server.StandardOutput.ReadLine()!;
        BaseUrl = "http://127.0.0.1:" + ready.Split(' ')[1];
        Environment.SetEnvironmentVariable("NORRIMEX_TILE_URL", BaseUrl + "/tiles/{z}/{x}/{y}.jpg");
        Environment.SetEnvironmentVariable("NORRIMEX_ELEVATION_URL", BaseUrl + "/v1/srtm90m");
        Environment.SetEnvironmentVariable("NORRIMEX_HIGGSFIELD_URL", BaseUrl);
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Puts the stubs folder at the front of PATH once, so commands found there shadow
        // installed ones for every program launched after this.
        if (!path.Contains(Path.Combine(Root, "stubs"))) Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + ":" + path);
    }

    /// <summary>Stops the stand-in (as if the network were down) and returns its port for a restart.</summary>
    public static int Stop()
    {
        s_server!.Kill();
        s_server.WaitForExit();
        // The port is read back from BaseUrl, since that is where the current server listens.
        return new Uri(BaseUrl).Port;
    }

    public static Task<SupabaseSession> SignInAsync() => SupabaseAuthClient.SignInWithGoogleAsync(Credentials);

    /// <summary>Starts the program (mono BravoMex.exe, as stubs/run.sh does) with these arguments and returns what it printed.</summary>
    public static string RunProgram(params string[] args)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "BravoMex.exe");
        var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        using var process = Process.Start(info)!;
        // Standard input is closed at once, so a program that reads input sees end of input
        // instead of waiting.
        process.StandardInput.Close();
        // Both streams are read at the same time before waiting, so neither pipe can fill up and
        // stall the child process.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        // The returned text is standard output followed by standard error, so tests can find error
        // lines too.
        return output.Result + error.Result;
    }

    public static T Private<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    /// <summary>
    /// Returns whatever the non-public method returns, or null for a void method.
    /// </summary>
    public static object? Call(object target, string method, params object?[] args) =>
        target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, args);
}

/// <summary>An HTTP server on loopback whose answers a test chooses (a 302's body is its Location), for error paths the stand-in never takes.</summary>
public sealed class FakeServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }
    public List<string> Requests { get; } = new();

    public FakeServer(Func<HttpListenerRequest, (int Status, string Body)> answer)
    {
        // Binding a listener to port 0 asks the system for a free port; it is released at once so
        // HttpListener can take it.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Dispose closes the listener, which makes this wait throw and ends the loop.
                try { context = await _listener.GetContextAsync(); } catch { return; }
                // Requests is filled from a background task, so additions are made under a lock.
                lock (Requests) Requests.Add(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery);
                var (status, body) = answer(context.Request);
                // For a 302 the answer's body becomes the Location header, and the response body
                // is sent empty.
                if (status == 302) (context.Response.RedirectLocation, body) = (body, "");
                var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        });
    }

    /// <summary>
    /// Credentials that point at this server, so client code can be run against its chosen answers.
    /// </summary>
    public SupabaseCredentials Credentials => new() { Url = Url, AnonKey = "k" };

    public void Dispose() => _listener.Close();
}
