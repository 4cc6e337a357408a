/*
 * Packages a mission as a zipped archive holding two XML documents: wpmz/template.kml with author,
 * timestamps and the mission config, and wpmz/waylines.wpml with the same mission config plus a
 * folder of one placemark per waypoint. Export checks its inputs and builds both documents in
 * memory before it touches the target file, so an exception while building leaves an existing file
 * in place. Each placemark carries its position, height, speed, heading and turn settings, plus
 * action groups chosen by BuildPlacemark from the mission's path type. Every number goes through
 * FormatNumber, so the output does not depend on the current culture.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace BravoMex;

public static class WpmlExporter
{
    /// <summary>
    /// Every element is built by combining one of these namespaces with a local name; Kml holds the
    /// standard tags and Wpml the mission-specific ones.
    /// </summary>
    private static readonly XNamespace Kml = "http://www.opengis.net/kml/2.2";
    private static readonly XNamespace Wpml = "http://www.dji.com/wpmz/1.0.2";

    /// <summary>
    /// Throws for a null mission, a blank path or a mission without waypoints; a null options
    /// argument is replaced with a default WpmlExportOptions instance.
    /// </summary>
    public static void Export(MissionConfig mission, string kmzPath, WpmlExportOptions? options = null)
    {
        if (mission == null) throw new ArgumentNullException(nameof(mission));
        if (string.IsNullOrWhiteSpace(kmzPath)) throw new ArgumentException("KMZ path is required.", nameof(kmzPath));
        if (mission.Waypoints == null || mission.Waypoints.Count == 0)
            throw new InvalidOperationException("Mission must contain at least one waypoint.");

        options ??= new WpmlExportOptions();
        // A single Unix-millisecond timestamp, written as both createTime and updateTime of the
        // template.
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var templateDoc = BuildTemplateKml(mission, options, nowMs);
        var waylinesDoc = BuildWaylinesWpml(mission, options);

        // After this delete the file is recreated with FileMode.Create; the using declarations
        // dispose the archive before the stream, which finishes the zip before the file is closed.
        if (File.Exists(kmzPath))
            File.Delete(kmzPath);

        using var outputStream = new FileStream(kmzPath, FileMode.Create, FileAccess.Write);
        using var archive = new ZipArchive(outputStream, ZipArchiveMode.Create);

        // The template entry is written first and the waylines entry second, both under the wpmz
        // folder of the archive.
        WriteXmlEntry(archive, "wpmz/template.kml", templateDoc);
        WriteXmlEntry(archive, "wpmz/waylines.wpml", waylinesDoc);
    }

    private static void WriteXmlEntry(ZipArchive archive, string entryName, XDocument document)
    {
        // The entry stream and writer are disposed when this method returns, which flushes the XML
        // into the entry before the next entry is created; a ZipArchive in Create mode allows only
        // one open entry at a time.
        using var entryStream = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open();
        // UTF-8 without a byte order mark, matching the encoding named in the XML declaration.
        using var writer = new StreamWriter(entryStream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        document.Save(writer);
    }

    private static XDocument NewKmlDocument(XElement documentElement)
    {
        // Declaring the wpml prefix on the root makes every Wpml element serialize as wpml:name
        // instead of repeating the namespace on each element.
        var kmlRoot = new XElement(Kml + "kml",
            new XAttribute(XNamespace.Xmlns + "wpml", Wpml.NamespaceName),
            documentElement);
        return new XDocument(new XDeclaration("1.0", "UTF-8", null), kmlRoot);
    }

    private static XElement BuildMissionConfigElement(MissionConfig mission, WpmlExportOptions options)
    {
        var identity = WpmlReference.Resolve(mission.DroneName);
        // The return-to-home height is at least 20 m above the mission's maximum altitude: with a
        // 100 m option and a MaxAltitude of 120, 140 is written; with a MaxAltitude of 60, 100 is
        // written.
        var globalRth = Math.Max(options.GlobalRthHeightMeters, mission.MaxAltitude + 20.0);

        var droneInfo = new XElement(Wpml + "droneInfo",
            new XElement(Wpml + "droneEnumValue", identity.DroneEnumValue),
            new XElement(Wpml + "droneSubEnumValue", identity.DroneSubEnumValue));

        var missionConfig = new XElement(Wpml + "missionConfig",
            new XElement(Wpml + "flyToWaylineMode", options.FlyToWaylineMode),
            new XElement(Wpml + "finishAction", options.FinishAction),
            new XElement(Wpml + "exitOnRCLost", options.ExitOnRCLost),
            new XElement(Wpml + "executeRCLostAction", options.ExecuteRCLostAction),
            new XElement(Wpml + "takeOffSecurityHeight", FormatNumber(options.TakeOffSecurityHeightMeters)),
            new XElement(Wpml + "globalTransitionalSpeed", FormatNumber(mission.Speed)),
            new XElement(Wpml + "globalRTHHeight", FormatNumber(globalRth)),
            droneInfo);

        // payloadInfo is added only for identities that carry a payload value; the fallback
        // identity from Resolve has none, so its config ends at droneInfo.
        if (identity.PayloadEnumValue is int payload)
        {
            missionConfig.Add(new XElement(Wpml + "payloadInfo",
                new XElement(Wpml + "payloadEnumValue", payload),
                new XElement(Wpml + "payloadPositionIndex", 0)));
        }

        return missionConfig;
    }

    /// <summary>
    /// Template document: author and the shared timestamp, followed by a mission config built the
    /// same way as in the waylines document.
    /// </summary>
    private static XDocument BuildTemplateKml(MissionConfig mission, WpmlExportOptions options, long timestampMs)
    {
        var document = new XElement(Kml + "Document",
            new XElement(Wpml + "author", options.Author),
            new XElement(Wpml + "createTime", timestampMs),
            new XElement(Wpml + "updateTime", timestampMs),
            BuildMissionConfigElement(mission, options));

        return NewKmlDocument(document);
    }

    private static XDocument BuildWaylinesWpml(MissionConfig mission, WpmlExportOptions options)
    {
        // Distance-triggered shooting applies only when the path type string equals the TurnOnly
        // enum name and the photo spacing is positive; otherwise each waypoint gets its own
        // hover-and-photo group.
        var continuousShoot = mission.PathType == nameof(WaypointPathType.TurnOnly) && mission.PhotoSpacingMeters > 0;

        // Flight distance sums the legs between consecutive waypoints; a mission with one waypoint
        // gives 0.
        double distanceMeters = 0;
        for (int i = 1; i < mission.Waypoints.Count; i++)
            distanceMeters += PlanarDistanceMeters(mission.Waypoints[i - 1], mission.Waypoints[i]);
        // Example: legs of 100 m and 50 m at speed 5 give distance 150 and duration 30 seconds; a
        // speed of zero or below writes a duration of 0 instead of dividing.
        double durationSeconds = mission.Speed > 0 ? distanceMeters / mission.Speed : 0;

        // Template and wayline ids are both 0; the placemarks follow in waypoint order, each with
        // its list position as index.
        var folder = new XElement(Kml + "Folder",
            new XElement(Wpml + "templateId", 0),
            new XElement(Wpml + "executeHeightMode", options.ExecuteHeightMode),
            new XElement(Wpml + "waylineId", 0),
            new XElement(Wpml + "distance", FormatNumber(distanceMeters)),
            new XElement(Wpml + "duration", FormatNumber(durationSeconds)),
            new XElement(Wpml + "autoFlightSpeed", FormatNumber(mission.Speed)),
            mission.Waypoints.Select((wp, i) => BuildPlacemark(mission, wp, i, options, continuousShoot)));

        // The waylines document repeats the mission config from a second call, so both documents
        // carry the same values.
        var document = new XElement(Kml + "Document",
            BuildMissionConfigElement(mission, options),
            folder);

        return NewKmlDocument(document);
    }

    /// <summary>
    /// Each leg is projected with its own first point as the reference for both ends, then measured
    /// with GeoMath.Distance on that plane.
    /// </summary>
    private static double PlanarDistanceMeters(Waypoint a, Waypoint b)
    {
        var geoA = new GeoPoint(a.Latitude, a.Longitude);
        var geoB = new GeoPoint(b.Latitude, b.Longitude);
        var planarA = GeoMath.ProjectToPlanar(geoA, geoA);
        var planarB = GeoMath.ProjectToPlanar(geoB, geoA);
        return GeoMath.Distance(planarA, planarB);
    }

    private static XElement BuildPlacemark(
        MissionConfig mission,
        Waypoint waypoint,
        int index,
        WpmlExportOptions options,
        bool continuousShoot)
    {
        var actionGroups = new List<XElement>();
        var isLast = index == mission.Waypoints.Count - 1;

        // Per-point mode: one group whose id equals the waypoint index, triggered on arrival.
        // Action ids restart at 1 in each group: gimbal rotation 1, then hover 2 and photo 3 when
        // IncludeHoverAndPhoto is set.
        if (!continuousShoot)
        {
            var pointActions = new List<XElement>();
            var actionId = 1;
            // A waypoint's own gimbal pitch wins; a null falls back to the mission-wide pitch.
            pointActions.Add(BuildGimbalRotateAction(actionId++, waypoint.GimbalPitch ?? mission.GimbalPitch));

            if (options.IncludeHoverAndPhoto)
            {
                pointActions.Add(new XElement(Wpml + "action",
                    new XElement(Wpml + "actionId", actionId++),
                    new XElement(Wpml + "actionActuatorFunc", WpmlReference.ActuatorFunc.Hover),
                    new XElement(Wpml + "actionActuatorFuncParam",
                        new XElement(Wpml + "hoverTime", FormatNumber(options.HoverSeconds)))));

                pointActions.Add(BuildTakePhotoAction(actionId++, index));
            }

            actionGroups.Add(BuildActionGroup(index, index, WpmlReference.TriggerType.ReachPoint, null, pointActions));
        }
        else
        {
            // Continuous mode gives each waypoint two group id slots so ids stay unique across
            // placemarks: index 3 uses 6 for the arrival gimbal group and 7 for the photo group.
            actionGroups.Add(BuildActionGroup(
                2 * index,
                index,
                WpmlReference.TriggerType.ReachPoint,
                null,
                new List<XElement> { BuildGimbalRotateAction(1, waypoint.GimbalPitch ?? mission.GimbalPitch) }));

            // The distance-triggered photo group is left out on the last waypoint, since no leg
            // follows it; PhotoSpacingMeters becomes the trigger parameter.
            if (options.IncludeHoverAndPhoto && !isLast)
            {
                actionGroups.Add(BuildActionGroup(
                    2 * index + 1,
                    index,
                    WpmlReference.TriggerType.MultipleDistance,
                    mission.PhotoSpacingMeters,
                    new List<XElement> { BuildTakePhotoAction(1, index) }));
            }
        }

        // Coordinates are written longitude first, then latitude, with the height in executeHeight
        // instead. FaceHeading selects a smooth transition with the heading angle enabled;
        // otherwise the heading follows the wayline and the angle is written but disabled. Every
        // placemark gets the same pass-through turn mode with zero damping and zero gimbal heading
        // angles.
        return new XElement(Kml + "Placemark",
            new XElement(Kml + "Point",
                new XElement(Kml + "coordinates",
                    FormatNumber(waypoint.Longitude) + "," + FormatNumber(waypoint.Latitude))),
            new XElement(Wpml + "index", index),
            new XElement(Wpml + "executeHeight", FormatNumber(waypoint.Altitude)),
            new XElement(Wpml + "waypointSpeed", FormatNumber(waypoint.Speed)),
            new XElement(Wpml + "waypointHeadingParam",
                new XElement(Wpml + "waypointHeadingMode", waypoint.FaceHeading ? WpmlReference.HeadingMode.SmoothTransition : WpmlReference.HeadingMode.FollowWayline),
                new XElement(Wpml + "waypointHeadingAngle", FormatNumber(waypoint.Heading)),
                new XElement(Wpml + "waypointPoiPoint", "0.000000,0.000000,0.000000"),
                new XElement(Wpml + "waypointHeadingAngleEnable", waypoint.FaceHeading ? 1 : 0),
                new XElement(Wpml + "waypointHeadingPathMode", "followBadArc"),
                new XElement(Wpml + "waypointHeadingPoiIndex", 0)),
            new XElement(Wpml + "waypointTurnParam",
                new XElement(Wpml + "waypointTurnMode", WpmlReference.TurnMode.ToPointAndPassWithContinuityCurvature),
                new XElement(Wpml + "waypointTurnDampingDist", 0)),
            new XElement(Wpml + "useStraightLine", 0),
            actionGroups,
            new XElement(Wpml + "waypointGimbalHeadingParam",
                new XElement(Wpml + "waypointGimbalPitchAngle", 0),
                new XElement(Wpml + "waypointGimbalYawAngle", 0)));
    }

    /// <summary>
    /// Binds one group to a single waypoint, since start and end index are equal, and runs its
    /// actions in sequence; the trigger parameter element is written only when a value is given, as
    /// for the distance trigger.
    /// </summary>
    private static XElement BuildActionGroup(
        int groupId,
        int waypointIndex,
        string triggerType,
        double? triggerParam,
        List<XElement> actions)
    {
        var trigger = new XElement(Wpml + "actionTrigger",
            new XElement(Wpml + "actionTriggerType", triggerType));
        if (triggerParam is double param)
            trigger.Add(new XElement(Wpml + "actionTriggerParam", FormatNumber(param)));

        return new XElement(Wpml + "actionGroup",
            new XElement(Wpml + "actionGroupId", groupId),
            new XElement(Wpml + "actionGroupStartIndex", waypointIndex),
            new XElement(Wpml + "actionGroupEndIndex", waypointIndex),
            new XElement(Wpml + "actionGroupMode", "sequence"),
            trigger,
            actions);
    }

    /// <summary>
    /// Evenly rotates the gimbal to the given pitch with roll 0 on payload position 0.
    /// </summary>
    private static XElement BuildGimbalRotateAction(int actionId, double gimbalPitch)
    {
        return new XElement(Wpml + "action",
            new XElement(Wpml + "actionId", actionId),
            new XElement(Wpml + "actionActuatorFunc", WpmlReference.ActuatorFunc.GimbalEvenlyRotate),
            new XElement(Wpml + "actionActuatorFuncParam",
                new XElement(Wpml + "gimbalPitchRotateAngle", FormatNumber(gimbalPitch)),
                new XElement(Wpml + "gimbalRollRotateAngle", 0),
                new XElement(Wpml + "payloadPositionIndex", 0)));
    }

    /// <summary>
    /// fileSuffix is the waypoint index plus one, so photos from the first waypoint get suffix 1.
    /// </summary>
    private static XElement BuildTakePhotoAction(int actionId, int waypointIndex)
    {
        return new XElement(Wpml + "action",
            new XElement(Wpml + "actionId", actionId),
            new XElement(Wpml + "actionActuatorFunc", WpmlReference.ActuatorFunc.TakePhoto),
            new XElement(Wpml + "actionActuatorFuncParam",
                new XElement(Wpml + "fileSuffix", waypointIndex + 1),
                new XElement(Wpml + "payloadPositionIndex", 0)));
    }

    /// <summary>
    /// Invariant culture keeps a dot as decimal separator; a culture using a comma would corrupt
    /// the comma-separated coordinates and the numeric fields.
    /// </summary>
    private static string FormatNumber(double value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }
}
