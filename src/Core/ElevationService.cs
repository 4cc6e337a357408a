using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace BravoMex;

/// <summary>
/// Thrown when the elevation service can't return a value for one or more points —
/// typically because a location is on water (SRTM has no land value) or outside the
/// dataset's coverage (it only reaches ±60° latitude, no polar coverage).
/// </summary>
public class ElevationLookupException : Exception
{
    public ElevationLookupException(string message) : base(message)
    {
    }
}

/// <summary>
/// Looks up ground elevation (metres above sea level) for a list of points using
/// opentopodata.org's free SRTM 90 m dataset. Needed to turn the pilot's "100 m above
/// me" into an equivalent from THEIR OWN launch point to every waypoint on an
/// uneven-terrain route — on a hillside the waypoints below the pilot need to climb
/// above 100 m AGL so the drone still flies ~100 m above the pilot's own ground.
/// https://www.opentopodata.org/ — /v1/srtm90m accepts up to 100 locations per call,
/// capped at 1 request per second on the free tier, so callers are paced and nothing
/// is fetched beyond what a survey needs.
/// </summary>
public static class ElevationService
{
    private const string ApiBaseUrl = "https://api.opentopodata.org/v1/srtm90m";
    private static readonly string ApiUrl = Environment.GetEnvironmentVariable("NORRIMEX_ELEVATION_URL") ?? ApiBaseUrl;
    private const int MaxLocationsPerRequest = 100;

    // Slightly over the service's 1 req/s limit — a bit more conservative than formally
    // required, since a thrown 429 would fail the survey over pure request pacing.
    private static readonly TimeSpan RequestInterval = TimeSpan.FromSeconds(1.1);
    private static readonly HttpClient s_httpClient = new();
    private static readonly Dictionary<string, double> s_cache = [];
    private static DateTime s_lastRequestUtc = DateTime.MinValue;

    // SRTM elevations are static, so once a coordinate pair is in s_cache it never
    // changes — meaning repeat exports and re-rendering the same coverage area skip
    // re-fetching it (and its rate-limit delay) entirely.
    private static string CacheKey(double lat, double lng) =>
        lat.ToString("F4", CultureInfo.InvariantCulture) + "," + lng.ToString("F4", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns one elevation per input point, in the same order. Only locations not
    /// already cached are fetched (paced at 1/s across consecutive 100-point batches).
    /// Throws ElevationLookupException if a point can't be resolved (e.g. ocean or beyond
    /// the dataset's ±60° coverage) — the caller is expected to surface that to the pilot
    /// rather than silently substituting 0.
    /// </summary>
    public static async Task<double[]> GetElevationsAsync(IReadOnlyList<(double Lat, double Lng)> points)
    {
        var results = new double[points.Count];
        var toFetch = new List<(double lat, double lng)>();
        var queued = new HashSet<string>();

        for (int i = 0; i < points.Count; i++)
        {
            var key = CacheKey(points[i].Lat, points[i].Lng);
            if (!s_cache.ContainsKey(key) && queued.Add(key))
            {
                toFetch.Add(points[i]);
            }
        }

        for (int offset = 0; offset < toFetch.Count; offset += MaxLocationsPerRequest)
        {
            var batch = toFetch.Skip(offset).Take(MaxLocationsPerRequest).ToList();
            await FetchBatchAsync(batch);
        }

        for (int i = 0; i < points.Count; i++)
        {
            var key = CacheKey(points[i].Lat, points[i].Lng);
            if (!s_cache.TryGetValue(key, out var elevation))
            {
                throw new ElevationLookupException(
                    "Data elevasi tidak tersedia untuk sebagian titik (di luar cakupan SRTM atau di atas laut).");
            }

            results[i] = elevation;
        }

        return results;
    }

    private static async Task FetchBatchAsync(List<(double lat, double lng)> batch)
    {
        if (batch.Count == 0)
        {
            return;
        }

        // Pace requests to stay within the service's rate limit across consecutive calls.
        var sinceLast = DateTime.UtcNow - s_lastRequestUtc;
        if (sinceLast < RequestInterval)
        {
            await Task.Delay(RequestInterval - sinceLast);
        }

        s_lastRequestUtc = DateTime.UtcNow;

        var locationsParam = string.Join("|", batch.Select(p =>
            p.lat.ToString(CultureInfo.InvariantCulture) + "," + p.lng.ToString(CultureInfo.InvariantCulture)));
        var url = ApiUrl + "?locations=" + Uri.EscapeDataString(locationsParam);

        HttpResponseMessage response;
        try
        {
            response = await s_httpClient.GetAsync(url);
        }
        catch (Exception ex)
        {
            throw new ElevationLookupException("Tidak bisa menghubungi layanan elevasi: " + ex.Message);
        }

        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new ElevationLookupException($"Layanan elevasi error ({(int)response.StatusCode}): {body}");
        }

        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;

        if (root.TryGetProperty("status", out var status) && status.GetString() != "OK")
        {
            throw new ElevationLookupException("Layanan elevasi menolak permintaan: " + body);
        }

        var results = root.GetProperty("results");
        for (int i = 0; i < batch.Count && i < results.GetArrayLength(); i++)
        {
            if (results[i].TryGetProperty("elevation", out var elevationElement)
                && elevationElement.ValueKind == JsonValueKind.Number)
            {
                s_cache[CacheKey(batch[i].lat, batch[i].lng)] = elevationElement.GetDouble();
            }
        }
    }
}
