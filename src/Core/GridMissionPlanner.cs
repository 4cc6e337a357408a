/*
 * Plans drone photo missions over a polygon given in geographic points. Generate projects the
 * polygon into a local planar frame and derives ground resolution and swath from the camera. It
 * then builds serpentine grid passes, optionally crosshatched or, in 3D Area mode, an optional
 * nadir pass plus two oblique passes. From the path it estimates distance, duration and battery
 * count, and projects the waypoints back to geographic points. Orbit mode is sent to GenerateOrbit
 * instead, which rings the polygon's centroid with photos that carry their own altitude, gimbal
 * pitch and heading.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravoMex
{
    /// <summary>
    /// Grid (lawnmower) mission pattern. Every pass photographs the survey polygon
    /// from the same heading; optionally a crosshatch pass adds a perpendicular set.
    /// </summary>
    public static class GridMissionPlanner
    {
        /// <summary>
        /// A quarter of each battery is held back, so the usable flight time is 75% of
        /// TypicalBatteryMinutes.
        /// </summary>
        public const double BatteryReserveFraction = 0.25;
        public const double VerticalSpeedMetersPerSecond = 3.0;
        /// <summary>
        /// 36 photos per ring places one shot every 10° of bearing.
        /// </summary>
        public const int OrbitPhotosPerRing = 36;
        public const double OrbitLowestRingMeters = 15.0;
        public const double OrbitTopRingCapMeters = 120.0;
        public const double OrbitSecondsPerPhoto = 3.0;
        public const int MinObliqueLines = 4;
        /// <summary>
        /// Oblique line spacing never drops below 10% of the swath width.
        /// </summary>
        public const double MaxObliqueSideOverlap = 0.9;

        /// <summary>
        /// Orbit mode is diverted before any grid math runs. Only 3D Area mode fills GimbalPitches;
        /// the plain and crosshatch grids leave it null.
        /// </summary>
        public static GridMissionResult Generate(IReadOnlyList<GeoPoint> polygon, GridMissionOptions options)
        {
            if (polygon == null || polygon.Count < 3)
            {
                throw new ArgumentException("A survey polygon needs at least 3 points.", nameof(polygon));
            }
            if (options.Survey3D?.Mode == Survey3DMode.Orbit)
            {
                return GenerateOrbit(polygon, options);
            }
            var (planarPolygon, origin) = GeoMath.ToPlanar(polygon);

            double areaSquareMeters = GeoMath.PolygonAreaSquareMeters(planarPolygon);

            // GSD = sensor width (m) × altitude / (focal length (m) × image width px); e.g. 13.2
            // mm, 8.8 mm, 5472 px at 100 m gives 1.32 / 48.15 ≈ 0.0274 m, or 2.74 cm/px.
            double gsdMeters = (options.Camera.SensorWidthMm / 1000.0) * options.AltitudeMeters
                / ((options.Camera.FocalLengthMm / 1000.0) * options.Camera.ImageWidthPx);

            // Continuing that example, 5472 px × 0.0274 m ≈ 150 m across, and a 3648 px image
            // height covers 100 m.
            double groundSwathWidth = options.Camera.ImageWidthPx * gsdMeters;
            double groundSwathHeight = options.Camera.ImageHeightPx * gsdMeters;

            // With 70% side overlap on a 150 m swath the lines are 45 m apart; with 80% front
            // overlap on 100 m the photos are 20 m apart. The 1 m floor keeps overlaps of 100% or
            // more from producing zero or negative steps in the scan loops.
            double lineSpacing = Math.Max(groundSwathWidth * (1.0 - options.SideOverlapPercent / 100.0), 1.0);
            double photoSpacing = Math.Max(groundSwathHeight * (1.0 - options.FrontOverlapPercent / 100.0), 1.0);

            var hull = GeoMath.ConvexHull(planarPolygon);
            // Angles within 0.001° of zero mean automatic: the minimum bounding rectangle of the
            // hull sets the heading, so an explicit 0° also gets the automatic angle.
            double angle = Math.Abs(options.FlightAngleDegrees) > 0.001
                ? options.FlightAngleDegrees * Math.PI / 180.0
                : GeoMath.MinimumBoundingRectangleAngle(hull);

            List<PlanarPoint> planarWaypoints;
            List<double> gimbalPitches = null;
            if (options.Survey3D?.Mode == Survey3DMode.Area)
            {
                // 3D Area scan: nadir passes shoot straight down, oblique passes shoot forward at a steep
                // negative gimbal pitch. Each oblique pass extends a fixed horizontal margin past the polygon
                // (NOT radius-based like Orbit - there's no radius here) so an oblique shot still sees the
                // edge of the subject. An optional nadir pass, then oblique passes at flight heading and
                // heading+90°.
                var s3d = options.Survey3D;
                // Negative pitch = camera tilted down.
                var obliquePitch = -ObliqueTilt(s3d.ObliquePitch);
                // The margin is altitude / tan(tilt); at 60 m altitude with a 60° tilt it is 60 /
                // 1.732 ≈ 34.6 m on each end of every oblique line.
                double obliqueMargin = ObliqueMarginMeters(options.AltitudeMeters, obliquePitch);
                planarWaypoints = new List<PlanarPoint>();
                gimbalPitches = new List<double>();
                // Keeps the waypoint and pitch lists aligned by adding one pitch entry for each
                // waypoint of the pass.
                void AppendPass(List<PlanarPoint> pass, double passPitch)
                {
                    planarWaypoints.AddRange(pass);
                    gimbalPitches.AddRange(Enumerable.Repeat(passPitch, pass.Count));
                }
                if (s3d.IncludeNadir)
                {
                    // The nadir pass uses the base line spacing and no margin, with the camera at
                    // -90°.
                    AppendPass(GenerateGridPass(planarPolygon, angle, lineSpacing, photoSpacing, options.PathType), -90.0);
                }
                // Each oblique line spacing is derived from the footprint's extent across its own
                // scan direction - the two oblique passes scan different axes of the footprint.
                AppendPass(GenerateGridPass(planarPolygon, angle, ObliqueLineSpacing(planarPolygon, angle, lineSpacing, groundSwathWidth), photoSpacing, options.PathType, obliqueMargin), obliquePitch);
                AppendPass(GenerateGridPass(planarPolygon, angle + Math.PI / 2.0, ObliqueLineSpacing(planarPolygon, angle + Math.PI / 2.0, lineSpacing, groundSwathWidth), photoSpacing, options.PathType, obliqueMargin), obliquePitch);
            }
            else
            {
                planarWaypoints = GenerateGridPass(planarPolygon, angle, lineSpacing, photoSpacing, options.PathType);
                // The perpendicular set is appended after the first pass, so the drone flies one
                // whole pattern and then the other.
                if (options.Crosshatch)
                {
                    var cross = GenerateGridPass(planarPolygon, angle + Math.PI / 2.0, lineSpacing, photoSpacing, options.PathType);
                    planarWaypoints.AddRange(cross);
                }
            }

            // Sums the legs between consecutive waypoints, including the turns between lines and
            // the jumps between passes; takeoff transit is kept separate and stays out of
            // DistanceMeters.
            double distance = 0;
            for (int i = 1; i < planarWaypoints.Count; i++)
            {
                distance += GeoMath.Distance(planarWaypoints[i - 1], planarWaypoints[i]);
            }
            double transitDistance = 0;
            // The outbound and return legs count toward duration only, and only when a takeoff
            // point is given.
            if (options.TakeoffPoint.HasValue && planarWaypoints.Count > 0)
            {
                var takeoffPlanar = GeoMath.ProjectToPlanar(options.TakeoffPoint.Value, origin);
                transitDistance += GeoMath.Distance(takeoffPlanar, planarWaypoints[0]);
                transitDistance += GeoMath.Distance(planarWaypoints[planarWaypoints.Count - 1], takeoffPlanar);
            }

            // Climb and descent at the vertical speed + hover time per photo
            double climbSeconds = 2.0 * options.AltitudeMeters / VerticalSpeedMetersPerSecond;
            // A zero or negative speed makes the flight time 0 instead of dividing by it.
            double flightSeconds = options.SpeedMetersPerSecond > 0 ? (distance + transitDistance) / options.SpeedMetersPerSecond : 0;
            double hoverSeconds = planarWaypoints.Count * options.HoverSecondsPerPhoto;
            // E.g. 4000 m at 8 m/s is 500 s, 200 photos × 2 s is 400 s, and 2 × 100 m / 3 m/s is
            // about 66.7 s, for about 966.7 s ≈ 16.1 min in total.
            var duration = TimeSpan.FromSeconds(flightSeconds + hoverSeconds + climbSeconds);

            int batteryCount = BatteryCountFor(duration, options.Camera);

            var geoWaypoints = planarWaypoints.Select(p => GeoMath.ProjectToGeo(p, origin)).ToList();

            return new GridMissionResult
            {
                Waypoints = geoWaypoints,
                GsdCmPerPixel = gsdMeters * 100.0,
                AreaHectares = areaSquareMeters / 10_000.0,
                DistanceMeters = distance,
                EstimatedDuration = duration,
                BatteryCount = batteryCount,
                PhotoSpacingMeters = photoSpacing,
                GimbalPitches = gimbalPitches?.ToArray(),
            };
        }

        private static int BatteryCountFor(TimeSpan duration, DroneCameraSpec camera)
        {
            // The battery duration is floored at 1 minute; a 30-minute battery gives 22.5 usable
            // minutes, so 16.1 min needs 1 battery and 50 min needs ceil(2.22) = 3, with at least
            // 1 even for a zero duration.
            double usableMinutes = Math.Max(camera.TypicalBatteryMinutes, 1) * (1.0 - BatteryReserveFraction);
            return Math.Max(1, (int)Math.Ceiling(duration.TotalMinutes / usableMinutes));
        }

        /// <summary>
        /// Works in a frame rotated by -angle, where scan lines are horizontal: each line's
        /// crossings with the polygon become segments, the segments are sampled in zig-zag order,
        /// and the points are rotated back by +angle. extendMeters lengthens every segment at both
        /// ends.
        /// </summary>
        private static List<PlanarPoint> GenerateGridPass(PlanarPoint[] planarPolygon, double angle, double lineSpacing, double photoSpacing, WaypointPathType pathType, double extendMeters = 0)
        {
            // Rotate the polygon so scan lines become horizontal in the rotated frame.
            var rotatedPolygon = planarPolygon.Select(p => GeoMath.Rotate(p, -angle)).ToArray();
            double minY = rotatedPolygon.Min(p => p.Y);
            double maxY = rotatedPolygon.Max(p => p.Y);

            var lines = new List<(PlanarPoint From, PlanarPoint To)>();
            // The first line sits half a spacing above the lowest point. With a 100 m extent and
            // 45 m spacing the lines fall at 22.5 m and 67.5 m; if half the spacing exceeds the
            // extent, no line is made and the pass is empty.
            for (double y = minY + lineSpacing / 2.0; y <= maxY; y += lineSpacing)
            {
                var crossings = GeoMath.HorizontalLineIntersections(rotatedPolygon, y);
                // Crossings are taken in consecutive entry/exit pairs, so a concave polygon can
                // give several segments at one y, and an odd leftover crossing is dropped.
                for (int i = 0; i + 1 < crossings.Count; i += 2)
                {
                    lines.Add((new PlanarPoint(crossings[i], y), new PlanarPoint(crossings[i + 1], y)));
                }
            }

            // Each line starts photographing `extendMeters` beyond the polygon edge it crosses (still in
            // the rotated frame - the X direction here is along the pass's own flight direction), so an
            // oblique-gimbal pass has a defined Start/End that lie outside the subject, not on its edge.
            if (extendMeters > 0)
            {
                for (int i = 0; i < lines.Count; i++)
                {
                    var line = lines[i];
                    lines[i] = (new PlanarPoint(line.From.X - extendMeters, line.From.Y), new PlanarPoint(line.To.X + extendMeters, line.To.Y));
                }
            }

            // Serpentine: send the drone back and forth so lines connect in a flyable zig-zag.
            var orderedPoints = new List<PlanarPoint>();
            for (int i = 0; i < lines.Count; i++)
            {
                // Alternation counts segments, not y values, so segments that share a line also
                // alternate direction.
                bool reverse = i % 2 == 1;
                var from = reverse ? lines[i].To : lines[i].From;
                var to = reverse ? lines[i].From : lines[i].To;
                orderedPoints.AddRange(PointsAlongLine(from, to, photoSpacing, pathType));
            }

            return orderedPoints.Select(p => GeoMath.Rotate(p, angle)).ToList();
        }

        /// <summary>
        /// TurnOnly returns only the two endpoints. Otherwise it places points every spacing from
        /// the start, and the last one falls short of the end unless the length is a multiple: 100
        /// m at 30 m gives 0, 30, 60 and 90 m, while 20 m at 30 m gives 0 and 20 m because the
        /// single step is clamped to the length.
        /// </summary>
        private static IEnumerable<PlanarPoint> PointsAlongLine(PlanarPoint from, PlanarPoint to, double spacing, WaypointPathType pathType)
        {
            if (pathType == WaypointPathType.TurnOnly)
            {
                yield return from;
                yield return to;
                yield break;
            }

            double length = GeoMath.Distance(from, to);
            // A segment of near-zero length yields one point, which avoids dividing by zero when
            // computing the direction.
            if (length < 0.000001)
            {
                yield return from;
                yield break;
            }

            double dx = (to.X - from.X) / length;
            double dy = (to.Y - from.Y) / length;
            int steps = Math.Max(1, (int)Math.Floor(length / spacing));
            for (int i = 0; i <= steps; i++)
            {
                double travelled = Math.Min(i * spacing, length);
                yield return new PlanarPoint(from.X + dx * travelled, from.Y + dy * travelled);
            }
        }
        /// <summary>
        /// The sign of the pitch is ignored and its size is clamped to 30–80°: -60 gives 60, -10
        /// gives 30 and 85 gives 80.
        /// </summary>
        public static double ObliqueTilt(double pitch) => Math.Max(30.0, Math.Min(80.0, Math.Abs(pitch)));

        public static double ObliqueMarginMeters(double altitude, double pitch) =>
            altitude / Math.Tan(ObliqueTilt(pitch) * Math.PI / 180.0);

        /// <summary>
        /// An oblique pass's line spacing along angle A: the polygon's extent across A's scan direction
        /// split into `MinObliqueLines` lines, but no denser than ~90% side overlap and at least 1 m -
        /// never wider than the base `lineSpacing`.
        /// </summary>
        private static double ObliqueLineSpacing(PlanarPoint[] planarPolygon, double angle, double lineSpacing, double swathWidth)
        {
            var rotatedY = planarPolygon.Select(p => GeoMath.Rotate(p, -angle).Y).ToArray();
            double extent = rotatedY.Max() - rotatedY.Min();
            // E.g. with a 150 m swath and 45 m base spacing, an 80 m extent gives max(20, 15, 1) =
            // 20 m, and a 200 m extent gives 50, capped to 45 m.
            double raw = Math.Max(Math.Max(extent / MinObliqueLines, swathWidth * (1.0 - MaxObliqueSideOverlap)), 1.0);
            return Math.Min(lineSpacing, raw);
        }

        /// <summary>Ring altitudes, top to bottom.</summary>
        public static double[] OrbitRingAltitudes(double objectHeight, double radius, int rings)
        {
            // The ring count is clamped to 1–5. For a 30 m object and a 45 m radius: top =
            // max(min(75, 120), 40) = 75, bottom = max(15, 15) = 15, and three rings sit at 75, 45
            // and 15 m.
            rings = Math.Max(1, Math.Min(5, rings));
            // Top ring covers the roof (object height + orbit distance, capped at 120 m).
            double top = Math.Max(Math.Min(objectHeight + radius, OrbitTopRingCapMeters), objectHeight + 10.0);
            double bottom = Math.Max(objectHeight * 0.5, OrbitLowestRingMeters);
            // Keeps the top ring at least 10 m above the bottom ring, even for tall objects where
            // the cap would otherwise push it lower.
            top = Math.Max(top, bottom + 10.0);
            if (rings == 1)
            {
                return new[] { top };
            }
            return Enumerable.Range(0, rings).Select(i => top - (top - bottom) * i / (rings - 1)).ToArray();
        }

        /// <summary>Gimbal pitch (negative = down) so the camera points at the middle of the object.</summary>
        public static double OrbitGimbalPitch(double ringAltitude, double objectHeight, double radius)
        {
            // Aims at half the object's height; a ring at 75 m with a 30 m object and 45 m radius
            // gives atan2(60, 45) ≈ 53.1°, so the pitch is -53.1°. Rings at or below mid-height
            // clamp to 0° (level), and the radius is floored at 1 m.
            double angle = Math.Atan2(ringAltitude - objectHeight / 2.0, Math.Max(radius, 1.0)) * 180.0 / Math.PI;
            return -Math.Max(0.0, Math.Min(90.0, angle));
        }

        /// <summary>
        /// The orbit radius is the farthest vertex from the centroid plus the orbit distance, which
        /// is floored at 5 m; the object height is floored at 1 m.
        /// </summary>
        private static GridMissionResult GenerateOrbit(IReadOnlyList<GeoPoint> polygon, GridMissionOptions options)
        {
            var s3d = options.Survey3D;
            var (planarPolygon, origin) = GeoMath.ToPlanar(polygon);
            var center = Centroid(planarPolygon);
            double objectRadius = planarPolygon.Max(p => GeoMath.Distance(p, center));
            double distance = Math.Max(s3d.OrbitDistanceMeters, 5.0);
            double orbitRadius = objectRadius + distance;
            double objectHeight = Math.Max(s3d.ObjectHeightMeters, 1.0);

            var ringAltitudes = OrbitRingAltitudes(objectHeight, orbitRadius, s3d.OrbitRings);

            // First photo starts toward the takeoff point when one is set.
            double startBearing = 180.0;
            // atan2(dx, dy) measures bearing from +Y toward +X, matching the Sin/Cos placement
            // below. A takeoff point within 1 m of the centre keeps the default 180°.
            if (options.TakeoffPoint.HasValue)
            {
                var takeoffPlanar = GeoMath.ProjectToPlanar(options.TakeoffPoint.Value, origin);
                if (GeoMath.Distance(takeoffPlanar, center) > 1.0)
                {
                    startBearing = Math.Atan2(takeoffPlanar.X - center.X, takeoffPlanar.Y - center.Y) * 180.0 / Math.PI;
                }
            }

            var waypoints = new List<PlanarPoint>();
            var altitudes = new List<double>();
            var pitches = new List<double>();
            var headings = new List<double>();
            // Rings run from top to bottom, and each ring starts at the same bearing and turns the
            // same way, so consecutive rings begin directly below the previous ring's first photo.
            foreach (var ringAltitude in ringAltitudes)
            {
                double pitch = OrbitGimbalPitch(ringAltitude, objectHeight, orbitRadius);
                for (int i = 0; i < OrbitPhotosPerRing; i++)
                {
                    double bearing = startBearing + i * (360.0 / OrbitPhotosPerRing);
                    double rad = bearing * Math.PI / 180.0;
                    waypoints.Add(new PlanarPoint(center.X + orbitRadius * Math.Sin(rad), center.Y + orbitRadius * Math.Cos(rad)));
                    altitudes.Add(ringAltitude);
                    pitches.Add(pitch);
                    // Heading points toward the object center (= opposite of bearing from center).
                    headings.Add(NormalizeHeading(bearing + 180.0));
                }
            }

            // The distance is planar only: the altitude change between rings adds nothing, and the
            // move between rings counts as one chord.
            double flightPath = 0;
            for (int i = 1; i < waypoints.Count; i++)
            {
                flightPath += GeoMath.Distance(waypoints[i - 1], waypoints[i]);
            }
            double transitDistance = 0;
            if (options.TakeoffPoint.HasValue)
            {
                var takeoffPlanar = GeoMath.ProjectToPlanar(options.TakeoffPoint.Value, origin);
                transitDistance += GeoMath.Distance(takeoffPlanar, waypoints[0]);
                transitDistance += GeoMath.Distance(waypoints[waypoints.Count - 1], takeoffPlanar);
            }
            // The climb uses the top ring (index 0), doubled to cover both ascent and descent.
            double climbSeconds = 2.0 * ringAltitudes[0] / VerticalSpeedMetersPerSecond;
            double flightSeconds = options.SpeedMetersPerSecond > 0 ? (flightPath + transitDistance) / options.SpeedMetersPerSecond : 0;
            // Each orbit photo costs a fixed 3 s; HoverSecondsPerPhoto is not used here.
            var duration = TimeSpan.FromSeconds(flightSeconds + waypoints.Count * OrbitSecondsPerPhoto + climbSeconds);

            // The orbit distance stands in for altitude as the camera-to-subject range.
            double gsdMeters = (options.Camera.SensorWidthMm / 1000.0) * distance
                / ((options.Camera.FocalLengthMm / 1000.0) * options.Camera.ImageWidthPx);

            return new GridMissionResult
            {
                Waypoints = waypoints.Select(p => GeoMath.ProjectToGeo(p, origin)).ToList(),
                GsdCmPerPixel = gsdMeters * 100.0,
                AreaHectares = GeoMath.PolygonAreaSquareMeters(planarPolygon) / 10_000.0,
                DistanceMeters = flightPath,
                EstimatedDuration = duration,
                BatteryCount = BatteryCountFor(duration, options.Camera),
                PhotoSpacingMeters = 2.0 * Math.PI * orbitRadius / OrbitPhotosPerRing,
                Altitudes = altitudes.ToArray(),
                GimbalPitches = pitches.ToArray(),
                Headings = headings.ToArray(),
            };
        }

        /// <summary>
        /// Shoelace centroid: area accumulates twice the signed area, so dividing by 3 × area is
        /// the usual 6A. For the square (0,0), (2,0), (2,2), (0,2): area = 8 and cx = cy = 24,
        /// which gives (1, 1) for either winding direction.
        /// </summary>
        private static PlanarPoint Centroid(PlanarPoint[] polygon)
        {
            double area = 0, cx = 0, cy = 0;
            for (int i = 0; i < polygon.Length; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % polygon.Length];
                double cross = a.X * b.Y - b.X * a.Y;
                area += cross;
                cx += (a.X + b.X) * cross;
                cy += (a.Y + b.Y) * cross;
            }
            if (Math.Abs(area) < 1e-6)
            {
                // Degenerate polygon: fall back to the vertex average.
                return new PlanarPoint(polygon.Average(p => p.X), polygon.Average(p => p.Y));
            }
            return new PlanarPoint(cx / (3.0 * area), cy / (3.0 * area));
        }

        /// <summary>
        /// E.g. 370 becomes 10, -190 becomes 170, 360 becomes 0, and 180 becomes -180.
        /// </summary>
        private static double NormalizeHeading(double degrees)
        {
            // Wrap to -180..180, rounded to 0.01 degree.
            double h = ((degrees + 180.0) % 360.0 + 360.0) % 360.0 - 180.0;
            return Math.Round(h, 2);
        }
    }
}
