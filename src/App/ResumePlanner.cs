/*
 * Works out where an interrupted flight stopped on its route and what is left to fly. Build
 * projects every waypoint onto a plane around the stop point and finds the nearest point on any
 * leg. It then measures flown and total distance along the route and returns a ResumePlan whose
 * remaining route starts at that nearest point. ReadPhotoPosition supplies a stop point and a time
 * from a photo's GPS and capture-time tags.
 */
using System.Drawing.Imaging;
using System.Globalization;

namespace BravoMex;

/// <summary>Builds a <see cref="ResumePlan"/>: where on a route an interrupted flight stopped and what is left.</summary>
public static class ResumePlanner
{
    /// <summary>
    /// A remaining distance below this many meters marks the plan Finished.
    /// </summary>
    private const double FinishedMeters = 1.0;

    /// <summary>Projects <paramref name="point"/> onto the nearest leg of <paramref name="route"/>.</summary>
    public static ResumePlan Build(IReadOnlyList<Waypoint> route, GeoPoint point)
    {
        var planar = route.Select(w => GeoMath.ProjectToPlanar(new GeoPoint(w.Latitude, w.Longitude), point)).ToArray();
        var here = new PlanarPoint(0, 0);
        int leg = 0;
        double t = 0, best = double.MaxValue;
        // Each pass tests the leg from i to i+1. With a single waypoint the loop still runs once
        // on a zero-length leg, so that waypoint is chosen with u = 0.
        for (int i = 0; i < Math.Max(1, planar.Length - 1); i++)
        {
            var a = planar[i];
            var b = planar[Math.Min(i + 1, planar.Length - 1)];
            double length2 = (b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y);
            // The stop sits at the planar origin, and u is its projection onto the leg, clamped to
            // 0..1. E.g. a=(0,0), b=(10,0) and the stop at (4,3) give u=0.4, a nearest point of
            // (4,0) and a distance of 3.
            double u = length2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((here.X - a.X) * (b.X - a.X) + (here.Y - a.Y) * (b.Y - a.Y)) / length2));
            double d = GeoMath.Distance(here, new PlanarPoint(a.X + u * (b.X - a.X), a.Y + u * (b.Y - a.Y)));
            if (d < best) (best, leg, t) = (d, i, u);
        }

        var from = planar[leg];
        var to = planar[Math.Min(leg + 1, planar.Length - 1)];
        var startPlanar = new PlanarPoint(from.X + t * (to.X - from.X), from.Y + t * (to.Y - from.Y));
        var start = GeoMath.ProjectToGeo(startPlanar, point);
        double total = 0, done = 0;
        // done adds up the whole legs before the chosen one and then the part of that leg up to
        // the projection. E.g. legs of 10, 20 and 30 m with leg 1 and t 0.5 give done 20, total 60
        // and DoneFraction 1/3.
        for (int i = 1; i < planar.Length; i++)
        {
            double length = GeoMath.Distance(planar[i - 1], planar[i]);
            total += length;
            if (i <= leg) done += length;
        }
        done += GeoMath.Distance(from, startPlanar);

        // Continue from the next waypoint after the stop (the waypoint itself when the stop is on it).
        int next = t < 1e-9 ? leg : Math.Min(leg + 1, route.Count - 1);
        var resumeAt = route[next];
        // The first remaining waypoint sits at the projected stop but carries the altitude, speed,
        // heading and gimbal settings of the waypoint being resumed towards.
        var remaining = new List<Waypoint>
        {
            new()
            {
                Latitude = start.Latitude, Longitude = start.Longitude, Altitude = resumeAt.Altitude, Speed = resumeAt.Speed,
                Heading = resumeAt.Heading, GimbalPitch = resumeAt.GimbalPitch, FaceHeading = resumeAt.FaceHeading,
            },
        };
        // route[next] itself is dropped when it lies within 0.5 m of the resume start, so the plan
        // does not begin with two nearly equal points. New Waypoint objects are built, so the
        // input route is left unchanged.
        remaining.AddRange(route.Skip(next).Where((w, i) => i > 0 || GeoMath.Distance(startPlanar, planar[next]) >= 0.5).Select(w => new Waypoint
        {
            Latitude = w.Latitude, Longitude = w.Longitude, Altitude = w.Altitude, Speed = w.Speed, Heading = w.Heading, GimbalPitch = w.GimbalPitch, FaceHeading = w.FaceHeading,
        }));
        // Renumbers from 0, because the copies were created without an Index.
        for (int i = 0; i < remaining.Count; i++) remaining[i].Index = i;

        // The flown path runs through the waypoints up to the start of the chosen leg, then to the
        // projected stop.
        var donePath = route.Take(leg + 1).Select(w => new GeoPoint(w.Latitude, w.Longitude)).ToList();
        donePath.Add(start);
        // An empty-length route counts as fully done (DoneFraction 1). StopIndex holds the
        // waypoint flying resumes towards, not the start of the leg.
        return new ResumePlan
        {
            StopIndex = next,
            StopPoint = point,
            StartPoint = start,
            DoneFraction = total > 0 ? done / total : 1,
            RemainingMeters = total - done,
            Finished = total - done < FinishedMeters,
            Remaining = remaining,
            DonePath = donePath,
        };
    }

    /// <summary>The GPS position in a photo's EXIF, or null when it has none.</summary>
    public static GeoPoint? ReadPhotoPosition(string path, out DateTime taken)
    {
        // The file's last-write time stays in place when the capture-time tag is missing or not in
        // the yyyy:MM:dd HH:mm:ss form.
        taken = File.GetLastWriteTime(path);
        try
        {
            using var image = Image.FromFile(path);
            var items = image.PropertyItems.ToDictionary(p => p.Id);
            if (items.TryGetValue(0x9003, out var original)
                && DateTime.TryParseExact(System.Text.Encoding.ASCII.GetString(original.Value).TrimEnd('\0'), "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var exifTime))
                taken = exifTime;
            if (!items.TryGetValue(0x0002, out var lat) || !items.TryGetValue(0x0004, out var lng)) return null;
            // Each coordinate is three unsigned rationals, for degrees, minutes and seconds, each
            // divided by 60^i; a zero denominator is read as 1. E.g. 52/1, 30/1 and 3600/100 give
            // 52 + 0.5 + 0.01 = 52.51.
            double Degrees(PropertyItem item) => Enumerable.Range(0, 3).Sum(i =>
                BitConverter.ToUInt32(item.Value, i * 8) / (double)Math.Max(1u, BitConverter.ToUInt32(item.Value, i * 8 + 4)) / Math.Pow(60, i));
            // A reference tag starting with 'S' or 'W' negates the value; a missing reference
            // leaves it positive.
            bool Negative(int id, char sign) => items.TryGetValue(id, out var reference) && reference.Value.Length > 0 && reference.Value[0] == sign;
            return new GeoPoint(Degrees(lat) * (Negative(0x0001, 'S') ? -1 : 1), Degrees(lng) * (Negative(0x0003, 'W') ? -1 : 1));
        }
        catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException or IOException)
        {
            // Unsupported images, tag data too short for BitConverter and duplicate property ids
            // all end here as "no position"; taken keeps the value already set.
            return null;
        }
    }
}
