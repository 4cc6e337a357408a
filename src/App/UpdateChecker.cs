using System.Net.Http;
using System.Text.Json;

namespace BravoMex;

/// <summary>Looks up releases of this program and of PetaKeun3D in the Supabase project's releases table.</summary>
public static class UpdateChecker
{
    public const string AppName = "norrimex-mapper";
    public const string PetaKeun3DAppName = "petakeun3d";
    private static readonly HttpClient s_httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    public class Release
    {
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
        public List<string> Notes { get; set; } = new();
        public bool Required { get; set; }
    }

    /// <summary>Every question and notice goes through here (a test may answer them).</summary>
    internal static Func<Form, string, MessageBoxButtons, MessageBoxIcon, DialogResult> Show =
        (form, text, buttons, icon) => MessageBox.Show(form, text, Localization.T(buttons == MessageBoxButtons.YesNo ? "update.title" : "update.check_title"), buttons, icon);

    public static Version CurrentVersion => typeof(UpdateChecker).Assembly.GetName().Version!;

    /// <summary>True when <paramref name="candidate"/> ("1.2.0" or "v1.2.0") is a newer version than <paramref name="current"/>; false when malformed.</summary>
    public static bool IsNewer(string? candidate, Version current)
    {
        if (Parse(candidate) is not Version parsed) return false;
        static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        return Full(parsed) > Full(current);
    }

    /// <summary>"1.2.0" or "v1.2.0" as a version; null when malformed.</summary>
    private static Version? Parse(string? text) => System.Version.TryParse((text ?? "").Trim().TrimStart('v', 'V'), out var parsed) ? parsed : null;

    public static async Task<Release?> FetchPetaKeun3DAsync(SupabaseCredentials credentials)
    {
        try { return await FetchLatestAsync(credentials, PetaKeun3DAppName); }
        catch { return null; }
    }

    public static async Task CheckAndPromptAsync(Form form, SupabaseCredentials credentials)
    {
        try
        {
            var release = await FetchLatestAsync(credentials, AppName);
            if (release != null && IsNewer(release.Version, CurrentVersion)) Prompt(form, release);
        }
        catch
        {
            // The quiet check on load never bothers the user.
        }
    }

    public static async Task CheckManuallyAsync(Form form, SupabaseCredentials credentials)
    {
        Release? release;
        try
        {
            release = await FetchLatestAsync(credentials, AppName);
        }
        catch
        {
            Show(form, Localization.T("update.check_failed"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (release != null && IsNewer(release.Version, CurrentVersion)) Prompt(form, release);
        else Show(form, Localization.T("update.up_to_date", CurrentVersion.ToString(3)), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static void Prompt(Form form, Release release)
    {
        var notes = release.Notes.Count == 0 ? "" : Localization.T("update.whats_new") + "\n" + string.Join("\n", release.Notes.Select(n => "• " + n)) + "\n\n";
        var message = Localization.T("update.message", release.Version, CurrentVersion.ToString(3), notes);
        if (release.Required) message += "\n\n" + Localization.T("update.required");
        var answer = Show(form, message, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        if (answer == DialogResult.Yes) Browser.Open(release.Url);
        if (release.Required) Application.Exit();
    }

    /// <summary>The newest release row of <paramref name="app"/>, or null when there is none; throws when it cannot be read.</summary>
    private static async Task<Release?> FetchLatestAsync(SupabaseCredentials credentials, string app)
    {
        if (!credentials.IsConfigured) throw new InvalidOperationException(Localization.T("dashboard.supabase_not_configured"));
        using var request = new HttpRequestMessage(HttpMethod.Get, credentials.Url.TrimEnd('/') + "/rest/v1/releases?select=*&app=eq." + app);
        request.Headers.Add("apikey", credentials.AnonKey);
        request.Headers.Add("Authorization", "Bearer " + credentials.AnonKey);
        using var response = await s_httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var rows = JsonSerializer.Deserialize<List<JsonElement>>(await response.Content.ReadAsStringAsync()) ?? new();
        return rows.Select(row => new Release
            {
                Version = row.GetProperty("version").GetString() ?? "",
                Url = row.GetProperty("url").GetString() ?? "",
                Notes = row.TryGetProperty("notes", out var notes) && notes.ValueKind == JsonValueKind.Array ? notes.EnumerateArray().Select(n => n.GetString() ?? "").ToList() : new(),
                Required = row.TryGetProperty("required", out var required) && required.ValueKind == JsonValueKind.True,
            })
            .Where(r => Parse(r.Version) != null)
            .OrderByDescending(r => Parse(r.Version))
            .FirstOrDefault();
    }
}

/// <summary>Whether the PetaKeun3D desktop app is installed: its petakeun3d: link handler is registered.</summary>
public static class PetaKeun3DLink
{
    public static bool DesktopInstalled()
    {
        try
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                using var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("petakeun3d");
                return key?.GetValue("URL Protocol") != null;
            }
            // Freedesktop: a .desktop entry that handles x-scheme-handler/petakeun3d.
            var dirs = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "applications"),
                "/usr/share/applications", "/usr/local/share/applications",
            };
            return dirs.Where(Directory.Exists)
                .SelectMany(d => Directory.GetFiles(d, "*.desktop"))
                .Any(f =>
                {
                    try { return File.ReadAllText(f).Contains("x-scheme-handler/petakeun3d"); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
                });
        }
        catch
        {
            return false;
        }
    }
}
