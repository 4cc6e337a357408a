/*
 * Projects geographic points onto a flat east/north plane in metres around their mean position,
 * projects back, and supplies the planar geometry run on those points: area, convex hull,
 * minimum-area-rectangle orientation, rotation, scanline crossings and distance. ToPlanar chooses
 * the origin, and that same origin must be passed to ProjectToGeo to recover the original
 * coordinates. ConvexHull returns vertices in the form MinimumBoundingRectangleAngle expects, and
 * Rotate with HorizontalLineIntersections can sweep straight lines across a polygon.
 */
namespace BravoMex;

public struct PlanarPoint
{
    public double X;
    public double Y;

    public PlanarPoint(double x, double y)
    {
        X = x;
        Y = y;
    }
}

public struct GeoPoint
{
    public double Latitude;
    public double Longitude;

    public GeoPoint(double latitude, double longitude)
    {
        Latitude = latitude;
        Longitude = longitude;
    }
}

/// <summary>
/// Converts lat/lng to meters on a local plane (fine for the ~10 km areas surveyed here,
/// where Earth curvature is negligible). X = east, Y = north.
/// </summary>
public static class GeoMath
{
    /// <summary>
    /// The WGS84 equatorial radius, used here as a sphere's radius.
    /// </summary>
    private const double EarthRadiusMeters = 6378137.0;

    public static (PlanarPoint[] Planar, GeoPoint Origin) ToPlanar(IReadOnlyList<GeoPoint> geoPoints)
    {
        // The origin is the plain average of latitudes and of longitudes; an empty list makes
        // Average throw.
        var origin = new GeoPoint(
            geoPoints.Average(p => p.Latitude),
            geoPoints.Average(p => p.Longitude));
        var planar = geoPoints.Select(p => ProjectToPlanar(p, origin)).ToArray();
        return (planar, origin);
    }

    public static PlanarPoint ProjectToPlanar(GeoPoint point, GeoPoint origin)
    {
        var lat0 = origin.Latitude * Math.PI / 180.0;
        var dLat = (point.Latitude - origin.Latitude) * Math.PI / 180.0;
        var dLng = (point.Longitude - origin.Longitude) * Math.PI / 180.0;
        // East distance shrinks with the cosine of the origin latitude: 0.001° of longitude at 60°
        // gives 0.001·π/180·6378137·0.5 ≈ 55.66 m, while 0.001° of latitude is ≈ 111.32 m
        // anywhere.
        return new PlanarPoint(dLng * EarthRadiusMeters * Math.Cos(lat0), dLat * EarthRadiusMeters);
    }

    public static GeoPoint ProjectToGeo(PlanarPoint point, GeoPoint origin)
    {
        var lat0 = origin.Latitude * Math.PI / 180.0;
        var dLat = point.Y / EarthRadiusMeters;
        // Exact inverse of ProjectToPlanar for the same origin; at ±90° origin latitude the cosine
        // is zero and X cannot be recovered.
        var dLng = point.X / (EarthRadiusMeters * Math.Cos(lat0));
        return new GeoPoint(origin.Latitude + dLat * 180.0 / Math.PI, origin.Longitude + dLng * 180.0 / Math.PI);
    }

    public static double PolygonAreaSquareMeters(PlanarPoint[] polygon)
    {
        // Shoelace formula.
        double sum = 0;
        for (int i = 0; i < polygon.Length; i++)
        {
            var a = polygon[i];
            // The modulo wraps the last vertex back to the first, so the ring need not repeat its
            // start; taking the absolute value makes winding order irrelevant. Unit square
            // (0,0),(1,0),(1,1),(0,1): sum = 0+1+1+0 = 2, area 1.
            var b = polygon[(i + 1) % polygon.Length];
            sum += a.X * b.Y - b.X * a.Y;
        }
        return Math.Abs(sum) / 2.0;
    }

    /// <summary>Andrew's monotone chain. Returns vertices in counter-clockwise order.</summary>
    public static PlanarPoint[] ConvexHull(PlanarPoint[] points)
    {
        // Distinct compares the struct's X and Y fields; the X-then-Y sort is the order the
        // monotone chain requires.
        var pts = points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToArray();
        if (pts.Length <= 2)
        {
            return pts;
        }

        PlanarPoint[] BuildHalf(IEnumerable<PlanarPoint> ordered)
        {
            var hull = new List<PlanarPoint>();
            foreach (var p in ordered)
            {
                // Using <= 0 pops collinear points as well as clockwise turns, so only true
                // corners remain.
                while (hull.Count >= 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0)
                {
                    hull.RemoveAt(hull.Count - 1);
                }
                hull.Add(p);
            }
            return hull.ToArray();
        }

        var lower = BuildHalf(pts);
        var upper = BuildHalf(pts.Reverse());
        // Each half ends on the other's starting point, so the last element of both is dropped to
        // avoid duplicates.
        return lower.Take(lower.Length - 1).Concat(upper.Take(upper.Length - 1)).ToArray();
    }

    private static double Cross(PlanarPoint o, PlanarPoint a, PlanarPoint b) =>
        (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

    /// <summary>
    /// Angle (radians) of the minimum-area bounding rectangle of a convex hull — so survey
    /// flight lines run along the polygon's long axis instead of an arbitrary compass
    /// direction.
    /// </summary>
    public static double MinimumBoundingRectangleAngle(PlanarPoint[] hull)
    {
        // Fewer than three hull points have no area to minimise, so the default orientation is
        // returned.
        if (hull.Length < 3)
        {
            return 0.0;
        }

        double minArea = double.MaxValue;
        double bestAngle = 0.0;

        for (int i = 0; i < hull.Length; i++)
        {
            var a = hull[i];
            var b = hull[(i + 1) % hull.Length];
            // The minimum-area enclosing rectangle of a convex polygon has one side along some
            // hull edge, so only the hull's edge directions need testing.
            var angle = Math.Atan2(b.Y - a.Y, b.X - a.X);

            var (minX, maxX, minY, maxY) = BoundsAtAngle(hull, angle);
            var area = (maxX - minX) * (maxY - minY);
            if (area < minArea)
            {
                minArea = area;
                bestAngle = angle;
            }
        }

        return bestAngle;
    }

    private static (double MinX, double MaxX, double MinY, double MaxY) BoundsAtAngle(PlanarPoint[] points, double angle)
    {
        double minX = double.MaxValue, maxX = double.MinValue;
        double minY = double.MaxValue, maxY = double.MinValue;
        // Rotating by the negative angle lays the tested edge along the X axis, so the plain
        // min/max box is the rectangle aligned to that edge.
        var cos = Math.Cos(-angle);
        var sin = Math.Sin(-angle);
        foreach (var p in points)
        {
            var rx = p.X * cos - p.Y * sin;
            var ry = p.X * sin + p.Y * cos;
            minX = Math.Min(minX, rx);
            maxX = Math.Max(maxX, rx);
            minY = Math.Min(minY, ry);
            maxY = Math.Max(maxY, ry);
        }
        return (minX, maxX, minY, maxY);
    }

    public static PlanarPoint Rotate(PlanarPoint p, double angle)
    {
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        // Counter-clockwise rotation about the plane's origin by the given radians.
        return new PlanarPoint(p.X * cos - p.Y * sin, p.X * sin + p.Y * cos);
    }

    /// <summary>Finds where a horizontal line crosses a polygon's edges, sorted left-to-right.</summary>
    public static List<double> HorizontalLineIntersections(PlanarPoint[] polygon, double y)
    {
        var xs = new List<double>();
        for (int i = 0; i < polygon.Length; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Length];
            // The half-open test counts a vertex lying on the line only once and skips horizontal
            // edges, so t never divides by zero. Triangle (0,0),(4,0),(2,4) at y=2 yields x = 3
            // and 1, sorted to [1, 3].
            if ((a.Y <= y && b.Y > y) || (b.Y <= y && a.Y > y))
            {
                var t = (y - a.Y) / (b.Y - a.Y);
                xs.Add(a.X + t * (b.X - a.X));
            }
        }
        xs.Sort();
        return xs;
    }

    public static double Distance(PlanarPoint a, PlanarPoint b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
