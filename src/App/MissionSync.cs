/*
 * Synchronises a signed-in user's missions with a remote missions table and keeps a per-user
 * profile file on local disk. SyncAsync pushes locally pending changes first, then downloads the
 * user's rows and merges them into MissionHistoryStore while holding MissionHistoryStore.Lock.
 * PushAsync reads the pending markers and clears only those the server accepted. UserProfileStore
 * reads and writes a JSON profile on its own, apart from the mission sync.
 */
using System.Net.Http;
using System.Text.Json;

namespace BravoMex;

/// <summary>
/// Keeps a user's missions in the Supabase project's missions table (id, user_id, data): pushes the
/// changes MissionHistoryStore marks pending, then pulls the user's rows. Best-effort: unconfigured,
/// signed out or offline, nothing changes and nothing throws.
/// </summary>
public static class MissionSync
{
    public class SyncResult
    {
        /// <summary>
        /// Set only when the merged list differs from the local history and has been written back.
        /// </summary>
        public bool Changed { get; set; }
    }

    public static async Task<SyncResult> SyncAsync(SupabaseCredentials credentials, SupabaseSession session)
    {
        var result = new SyncResult();
        var userId = session?.User?.Id;
        // Needs a user id, configured credentials and at least one token; otherwise the empty
        // result is returned without any request.
        if (userId == null || !credentials.IsConfigured || session!.RefreshToken == null && session.AccessToken == null) return result;
        try
        {
            // Pushing before pulling lets the pull return the rows just uploaded; changes that
            // failed to upload stay pending and survive the merge below.
            await PushAsync(credentials, session, userId);

            var (response, body) = await LicenseClient.SendAuthorizedAsync(credentials, session,
                "/rest/v1/missions?select=data&user_id=eq." + Uri.EscapeDataString(userId), method: HttpMethod.Get);
            using (response)
            {
                // The body has already been read, so the response can be disposed here; a failed
                // pull leaves local data untouched.
                if (!response.IsSuccessStatusCode) return result;
            }
            var remote = JsonSerializer.Deserialize<List<MissionRow>>(body) ?? new();

            lock (MissionHistoryStore.Lock)
            {
                var local = MissionHistoryStore.LoadAll(userId);
                // An unreadable pending file must not count as empty, because then remote rows
                // would overwrite unsynced local edits.
                var pending = MissionHistoryStore.LoadPending(userId, throwIfUnreadable: true);
                // Remote wins except for ids with pending changes. For example, remote {A,B},
                // local {A',C} and pending {A,C} give {B,A',C}.
                var merged = remote.Select(r => r.data).Where(m => m != null && !pending.ContainsKey(m.Id)).ToList();
                merged.AddRange(local.Where(m => pending.ContainsKey(m.Id)));
                // Serialising both lists in id order detects a real difference, so an identical
                // set is not rewritten.
                if (JsonSerializer.Serialize(merged.OrderBy(m => m.Id)) != JsonSerializer.Serialize(local.OrderBy(m => m.Id)))
                {
                    MissionHistoryStore.ReplaceAll(userId, merged);
                    result.Changed = true;
                }
            }
        }
        catch (Exception ex) when (ex is LicenseException or JsonException or HttpRequestException or TaskCanceledException)
        {
            // Offline or the server is unhappy: the pending markers stay for the next attempt.
        }
        return result;
    }

    private static async Task PushAsync(SupabaseCredentials credentials, SupabaseSession session, string userId)
    {
        var pending = MissionHistoryStore.LoadPending(userId);
        if (pending.Count == 0) return;
        // An unreadable history would make every pending id look deleted and send DELETEs, so it
        // throws instead.
        var local = MissionHistoryStore.LoadAll(userId, throwIfUnreadable: true).ToDictionary(m => m.Id);
        var confirmed = new Dictionary<string, string>();
        foreach (var change in pending)
        {
            // A record still present locally is upserted by POST with merge-duplicates; a missing
            // one is deleted remotely by id.
            var (response, _) = local.TryGetValue(change.Key, out var record)
                ? await LicenseClient.SendAuthorizedAsync(credentials, session, "/rest/v1/missions",
                    JsonSerializer.Serialize(new[] { new MissionRow { id = record.Id, user_id = userId, data = record } }),
                    HttpMethod.Post, "resolution=merge-duplicates,return=minimal")
                : await LicenseClient.SendAuthorizedAsync(credentials, session,
                    "/rest/v1/missions?id=eq." + Uri.EscapeDataString(change.Key), method: new HttpMethod("DELETE"));
            using (response)
            {
                // Only accepted changes are confirmed, so rejected ones remain pending for the
                // next sync.
                if (response.IsSuccessStatusCode) confirmed[change.Key] = change.Value;
            }
        }
        MissionHistoryStore.ClearPending(userId, confirmed);
    }

    /// <summary>
    /// Lower-case property names give JSON keys that match the table's column names.
    /// </summary>
    private class MissionRow
    {
        public string id { get; set; } = "";
        public string user_id { get; set; } = "";
        public MissionRecord data { get; set; } = new();
    }
}

public class UserProfile
{
    public string FullName { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Company { get; set; } = "";
    public string Address { get; set; } = "";
}

/// <summary>The user's profile, per user beside the mission history (profile_&lt;user&gt;.json).</summary>
public static class UserProfileStore
{
    private static string PathFor(string userId)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorriMexMapper");
        // Creating the directory on every call lets Save work on first use.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "profile_" + userId + ".json");
    }

    public static UserProfile Load(string userId)
    {
        // A missing or malformed file yields an empty profile instead of an exception.
        try { return JsonSerializer.Deserialize<UserProfile>(File.ReadAllText(PathFor(userId))) ?? new UserProfile(); }
        catch { return new UserProfile(); }
    }

    /// <summary>
    /// The whole file is overwritten with the serialised profile.
    /// </summary>
    public static void Save(string userId, UserProfile profile) => File.WriteAllText(PathFor(userId), JsonSerializer.Serialize(profile));
}
