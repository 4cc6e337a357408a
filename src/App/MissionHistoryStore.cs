/*
 * Keeps each user's missions in a JSON list file, plus a pending file that maps changed mission
 * ids to a fresh revision guid. Upsert, Duplicate and Delete rewrite the list and then mark the id
 * pending; ReplaceAll overwrites the list without marking anything. ClearPending drops only the
 * markers whose revision matches what a push sent, so later edits survive. Every file access in
 * these methods runs under the shared Lock, which is re-entered when a locked method calls LoadAll
 * or LoadPending.
 */
using System.Text.Json;

namespace BravoMex;

public class GeoPointDto { public double Lat { get; set; } public double Lng { get; set; } }

public class WaypointDto
{
    public int Index { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double Altitude { get; set; }
    public double Speed { get; set; }
    public double Heading { get; set; }
}

public class MissionRecord
{
    /// <summary>
    /// Property defaults fill new records and any property absent from a stored file.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "Untitled Mission";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string MissionType { get; set; } = "Grid";
    public string DroneName { get; set; } = "";
    public List<GeoPointDto> SurveyPolygon { get; set; } = new();
    public double AltitudeMeters { get; set; }
    public double FrontOverlapPercent { get; set; }
    public double SideOverlapPercent { get; set; }
    public double SpeedMetersPerSecond { get; set; }
    public bool Crosshatch { get; set; }
    public string PathType { get; set; } = "Full";
    public double ObliquePitch { get; set; } = -60;
    public bool IncludeNadir { get; set; } = true;
    public double ObjectHeightMeters { get; set; } = 30;
    public double OrbitDistanceMeters { get; set; } = 20;
    public int OrbitRings { get; set; } = 3;
    public bool TerrainFollowing { get; set; }
    public GeoPointDto? Takeoff { get; set; }
    public List<WaypointDto> Waypoints { get; set; } = new();
    public string? Survey3D { get; set; }
    public GeoPointDto? ResumePoint { get; set; }
}

// Persisted per user in %LocalAppData%\NorriMexMapper.
public static class MissionHistoryStore
{
    /// <summary>
    /// Monitor locks are re-entrant, so the nested locks taken inside Upsert, Delete and
    /// ClearPending do not deadlock.
    /// </summary>
    internal static readonly object Lock = new();
    private static string Dir()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorriMexMapper");
        // Creating the folder on every path lookup means first use needs no setup; it does nothing
        // if the folder exists.
        Directory.CreateDirectory(dir);
        return dir;
    }
    private static string GetPath(string userId) => Path.Combine(Dir(), "missions_" + userId + ".json");
    private static string GetPendingPath(string userId) => Path.Combine(Dir(), "missions_" + userId + ".pending.json");

    // Callers that write the list back or push it pass throwIfUnreadable, so an unreadable file is never overwritten or synced as an empty list.
    public static List<MissionRecord> LoadAll(string userId, bool throwIfUnreadable = false)
    {
        lock (Lock)
        {
            string path = GetPath(userId);
            // A missing file is an empty history and does not throw.
            if (!File.Exists(path)) return new List<MissionRecord>();
            // A file holding JSON null also yields an empty list rather than null.
            try { return JsonSerializer.Deserialize<List<MissionRecord>>(File.ReadAllText(path)) ?? new(); }
            catch when (!throwIfUnreadable) { return new List<MissionRecord>(); }
        }
    }

    public static void Upsert(string userId, MissionRecord record)
    {
        lock (Lock)
        {
            var all = LoadAll(userId, throwIfUnreadable: true);
            // Records match by Id only: an existing record is replaced in place, keeping its
            // position, and a new Id is appended.
            int i = all.FindIndex(m => m.Id == record.Id);
            if (i >= 0) all[i] = record; else all.Add(record);
            Save(userId, all);
            // Runs after Save, so the marker is set only once the list was written.
            MarkPending(userId, record.Id);
        }
    }

    public static MissionRecord Duplicate(string userId, MissionRecord source, string copySuffix)
    {
        // A JSON round-trip gives a copy that shares no lists with the source.
        var json = JsonSerializer.Serialize(source);
        var copy = JsonSerializer.Deserialize<MissionRecord>(json)!;
        copy.Id = Guid.NewGuid().ToString();
        string name = source.Name + " " + copySuffix;
        // A 78-character name plus a space and a 6-character suffix is 85 long and keeps only its
        // first 80 characters.
        copy.Name = name.Length > 80 ? name[..80] : name;
        copy.CreatedAt = DateTime.Now;
        // The copy starts with no resume point, and its new Id makes Upsert append it.
        copy.ResumePoint = null;
        Upsert(userId, copy);
        return copy;
    }

    public static void Delete(string userId, string missionId)
    {
        lock (Lock)
        {
            // An unknown id leaves the list unchanged but still rewrites it and marks that id
            // pending, so a deletion is tracked like an edit.
            var all = LoadAll(userId, throwIfUnreadable: true).Where(m => m.Id != missionId).ToList();
            Save(userId, all);
            MarkPending(userId, missionId);
        }
    }

    // Overwrite the local file with the given mission list verbatim.
    internal static void ReplaceAll(string userId, List<MissionRecord> missions)
    {
        lock (Lock)
        {
            // Unlike Upsert and Delete, this leaves the pending markers as they are.
            Save(userId, missions);
        }
    }

    // Records whose latest change has not been confirmed by the server; callers that write the markers back or merge by them pass throwIfUnreadable.
    internal static Dictionary<string, string> LoadPending(string userId, bool throwIfUnreadable = false)
    {
        lock (Lock)
        {
            try
            {
                string path = GetPendingPath(userId);
                if (!File.Exists(path)) return new Dictionary<string, string>();
                // Keys are mission ids; values are the revision guid of their last unconfirmed
                // change.
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>();
            }
            catch when (!throwIfUnreadable) { return new Dictionary<string, string>(); }
        }
    }

    // Drop a marker only if it still holds the revision the server just confirmed: a change that
    // landed while the push was in flight must stay pending for the next attempt.
    internal static void ClearPending(string userId, IReadOnlyDictionary<string, string> sent)
    {
        lock (Lock)
        {
            var pending = LoadPending(userId, throwIfUnreadable: true);
            // If a push sent {A: r1} and A was edited meanwhile, the marker now holds r2, the
            // values differ, and A stays pending.
            foreach (var sentRevision in sent)
                if (pending.TryGetValue(sentRevision.Key, out string? current) && current == sentRevision.Value)
                    pending.Remove(sentRevision.Key);
            SavePending(userId, pending);
        }
    }

    // A guid per edit rather than a timestamp, so two changes inside the same clock tick cannot
    // be mistaken for the same revision.
    private static void MarkPending(string userId, string missionId)
    {
        var pending = LoadPending(userId, throwIfUnreadable: true);
        // Replaces any older revision for the id, so only the newest edit is pending; every caller
        // holds Lock.
        pending[missionId] = Guid.NewGuid().ToString("N");
        SavePending(userId, pending);
    }

    private static void SavePending(string userId, Dictionary<string, string> pending)
    {
        string path = GetPendingPath(userId);
        // An empty map deletes the file, so a missing pending file means nothing is pending.
        if (pending.Count == 0)
        {
            if (File.Exists(path)) File.Delete(path);
            return;
        }
        File.WriteAllText(path, JsonSerializer.Serialize(pending));
    }

    private static void Save(string userId, List<MissionRecord> missions)
    {
        string path = GetPath(userId);
        var opts = new JsonSerializerOptions { WriteIndented = true };
        string json = JsonSerializer.Serialize(missions, opts);
        // Writes the whole list and replaces the previous file content.
        File.WriteAllText(path, json);
    }
}
