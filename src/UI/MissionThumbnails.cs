using System.Net.Http;

namespace BravoMex;

/// <summary>
/// Satellite imagery behind the mission cards: the map tiles around a mission's geometry stitched
/// into one image, cached and shared between cards. Also the slippy-map tile arithmetic that the
/// editor's offline download uses.
/// </summary>
public static class MissionThumbnails
{
    /// <summary>The satellite tile server (the editor's map uses the same); NORRIMEX_TILE_URL points it elsewhere.</summary>
    public const string DefaultTileUrl = "https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/{z}/{y}/{x}";
    public static string TileUrl => Environment.GetEnvironmentVariable("NORRIMEX_TILE_URL") ?? DefaultTileUrl;
    public const int TileSize = 256;
    private const int ImageWidth = 600, ImageHeight = 280, MaxZoom = 18;

    private static readonly HttpClient s_httpClient = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly Dictionary<string, Task<Image?>> s_cache = new();

    /// <summary>The stitched image's window on the world map at one zoom, in global pixels.</summary>
    public readonly struct View
    {
        public View(int zoom, double left, double top) { Zoom = zoom; Left = left; Top = top; }
        public int Zoom { get; }
        public double Left { get; }
        public double Top { get; }
        public int Width => ImageWidth;
        public int Height => ImageHeight;

        public PointF ToImage(double lat, double lng)
        {
            var (x, y) = GlobalPixel(lat, lng, Zoom);
            return new PointF((float)(x - Left), (float)(y - Top));
        }
    }

    public static (double X, double Y) GlobalPixel(double lat, double lng, int zoom)
    {
        double scale = TileSize * Math.Pow(2, zoom);
        double sin = Math.Sin(Math.Max(-85.0511, Math.Min(85.0511, lat)) * Math.PI / 180.0);
        return ((lng + 180.0) / 360.0 * scale, (0.5 - Math.Log((1 + sin) / (1 - sin)) / (4 * Math.PI)) * scale);
    }

    /// <summary>Every tile (x, y) at <paramref name="zoom"/> that the bounding box of <paramref name="points"/> touches.</summary>
    public static IEnumerable<(int X, int Y)> TilesCovering(IEnumerable<(double Lat, double Lng)> points, int zoom)
    {
        var pixels = points.Select(p => GlobalPixel(p.Lat, p.Lng, zoom)).ToList();
        if (pixels.Count == 0) yield break;
        int last = (1 << zoom) - 1;
        int x0 = Math.Max(0, (int)(pixels.Min(p => p.X) / TileSize)), x1 = Math.Min(last, (int)(pixels.Max(p => p.X) / TileSize));
        int y0 = Math.Max(0, (int)(pixels.Min(p => p.Y) / TileSize)), y1 = Math.Min(last, (int)(pixels.Max(p => p.Y) / TileSize));
        for (int x = x0; x <= x1; x++)
            for (int y = y0; y <= y1; y++)
                yield return (x, y);
    }

    /// <summary>One satellite tile's bytes from the tile server.</summary>
    public static Task<byte[]> FetchTileAsync(int zoom, int x, int y) =>
        s_httpClient.GetByteArrayAsync(TileUrl.Replace("{z}", zoom.ToString()).Replace("{x}", x.ToString()).Replace("{y}", y.ToString()));

    /// <summary>The survey polygon, or a WPML mission's waypoints, as (lat, lng).</summary>
    public static List<(double, double)> Points(MissionRecord mission) => mission.MissionType == "Wpml"
        ? (mission.Waypoints ?? []).Select(w => (w.Latitude, w.Longitude)).ToList()
        : (mission.SurveyPolygon ?? []).Select(p => (p.Lat, p.Lng)).ToList();

    public static View? ViewFor(MissionRecord mission)
    {
        var points = Points(mission);
        if (points.Count < (mission.MissionType == "Wpml" ? 2 : 3)) return null;
        for (int zoom = MaxZoom; zoom > 1; zoom--)
        {
            var pixels = points.Select(p => GlobalPixel(p.Item1, p.Item2, zoom)).ToList();
            double minX = pixels.Min(p => p.X), maxX = pixels.Max(p => p.X), minY = pixels.Min(p => p.Y), maxY = pixels.Max(p => p.Y);
            if (maxX - minX <= ImageWidth * 0.7 && maxY - minY <= ImageHeight * 0.7 || zoom == 2)
                return new View(zoom, (minX + maxX) / 2 - ImageWidth / 2.0, (minY + maxY) / 2 - ImageHeight / 2.0);
        }
        return null;
    }

    /// <summary>The stitched imagery for the mission's view (shared between cards), or null when it cannot be had.</summary>
    public static Task<Image?> GetAsync(MissionRecord mission, int width, int height)
    {
        if (ViewFor(mission) is not View view) return Task.FromResult<Image?>(null);
        var key = string.Join(",", view.Zoom, Math.Round(view.Left), Math.Round(view.Top));
        lock (s_cache)
        {
            if (!s_cache.TryGetValue(key, out var task) || task.IsCompleted && task.Result == null)
            {
                task = StitchAsync(view);
                s_cache[key] = task;
            }
            return task;
        }
    }

    private static async Task<Image?> StitchAsync(View view)
    {
        Bitmap? bitmap = null;
        try
        {
            bitmap = new Bitmap(view.Width, view.Height);
            using var g = Graphics.FromImage(bitmap);
            int x0 = (int)Math.Floor(view.Left / TileSize), x1 = (int)Math.Floor((view.Left + view.Width) / TileSize);
            int y0 = (int)Math.Floor(view.Top / TileSize), y1 = (int)Math.Floor((view.Top + view.Height) / TileSize);
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                {
                    var bytes = await FetchTileAsync(view.Zoom, x, y);
                    using var tile = Image.FromStream(new MemoryStream(bytes));
                    g.DrawImage(tile, (float)(x * TileSize - view.Left), (float)(y * TileSize - view.Top), TileSize, TileSize);
                }
            return bitmap;
        }
        catch
        {
            bitmap?.Dispose();
            return null;
        }
    }
}
