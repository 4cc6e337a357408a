/*
 * Holds the string values written into waylines fields, grouped by field, and maps a catalog
 * airframe name to the drone, sub and payload numbers that WpmlExporter places in droneInfo and
 * payloadInfo. Resolve looks the name up in a fixed table and, for a null or unknown name, builds
 * a fallback identity flagged as not officially documented.
 */
namespace BravoMex;

/// <summary>
/// Named constants for the WPML fields this app fills in. They are not a
/// complete WPML schema, only the subset this app writes.
/// </summary>
public static class WpmlReference
{
    /// <summary>
    /// Values for actionActuatorFunc; WpmlExporter writes TakePhoto, GimbalEvenlyRotate and Hover.
    /// </summary>
    public static class ActuatorFunc
    {
        public const string TakePhoto = "takePhoto";
        public const string StartRecord = "startRecord";
        public const string StopRecord = "stopRecord";
        public const string Focus = "focus";
        public const string Zoom = "zoom";
        public const string CustomDirName = "customDirName";
        public const string GimbalRotate = "gimbalRotate";
        public const string GimbalEvenlyRotate = "gimbalEvenlyRotate";
        public const string RotateYaw = "rotateYaw";
        public const string Hover = "hover";
        public const string AccurateShoot = "accurateShoot";
        public const string OrientedShoot = "orientedShoot";
        public const string PanoShot = "panoShot";
        public const string RecordPointCloud = "recordPointCloud";
    }

    /// <summary>
    /// Values for actionTriggerType; WpmlExporter uses ReachPoint for arrival groups and
    /// MultipleDistance, with the photo spacing as trigger parameter, for continuous shooting.
    /// </summary>
    public static class TriggerType
    {
        public const string ReachPoint = "reachPoint";
        public const string BetweenAdjacentPoints = "betweenAdjacentPoints";
        public const string MultipleTiming = "multipleTiming";
        public const string MultipleDistance = "multipleDistance";
    }

    /// <summary>
    /// Values for waypointHeadingMode; WpmlExporter picks SmoothTransition when a waypoint faces
    /// its heading and FollowWayline otherwise.
    /// </summary>
    public static class HeadingMode
    {
        public const string FollowWayline = "followWayline";
        public const string Manually = "manually";
        public const string Fixed = "fixed";
        public const string SmoothTransition = "smoothTransition";
        public const string TowardPoi = "towardPOI";
    }

    /// <summary>
    /// Values for waypointTurnMode; WpmlExporter writes ToPointAndPassWithContinuityCurvature on
    /// every placemark.
    /// </summary>
    public static class TurnMode
    {
        public const string CoordinateTurn = "coordinateTurn";
        public const string ToPointAndStopWithDiscontinuityCurvature = "toPointAndStopWithDiscontinuityCurvature";
        public const string ToPointAndStopWithContinuityCurvature = "toPointAndStopWithContinuityCurvature";
        public const string ToPointAndPassWithContinuityCurvature = "toPointAndPassWithContinuityCurvature";
    }

    /// <summary>
    /// Values for the flyToWaylineMode field of missionConfig.
    /// </summary>
    public static class FlyToWaylineMode
    {
        public const string Safely = "safely";
        public const string PointToPoint = "pointToPoint";
    }

    /// <summary>
    /// Values for the finishAction field of missionConfig.
    /// </summary>
    public static class FinishAction
    {
        public const string GoHome = "goHome";
        public const string NoAction = "noAction";
        public const string AutoLand = "autoLand";
        public const string GotoFirstWaypoint = "gotoFirstWaypoint";
    }

    /// <summary>
    /// Values for the executeRCLostAction field of missionConfig.
    /// </summary>
    public static class RcLostAction
    {
        public const string GoBack = "goBack";
        public const string Landing = "landing";
        public const string Hover = "hover";
    }

    /// <summary>
    /// Values for the exitOnRCLost field of missionConfig.
    /// </summary>
    public static class RcLostExitMode
    {
        public const string GoContinue = "goContinue";
        public const string ExecuteLostAction = "executeLostAction";
    }

    /// <summary>
    /// Values for a shoot type field, by time or by distance.
    /// </summary>
    public static class ShootType
    {
        public const string Time = "time";
        public const string Distance = "distance";
    }

    /// <summary>
    /// Drone identity written to the mission config: drone enum, sub-enum
    /// and an optional payload enum. Airframes missing from the table fall
    /// back to a value that is not officially documented.
    /// </summary>
    public class DroneIdentity
    {
        /// <summary>
        /// Written as droneEnumValue inside droneInfo.
        /// </summary>
        public int DroneEnumValue { get; set; }
        public int DroneSubEnumValue { get; set; }
        /// <summary>
        /// When null, WpmlExporter writes no payloadInfo element.
        /// </summary>
        public int? PayloadEnumValue { get; set; }
        /// <summary>
        /// True for every table entry and false for the fallback built by Resolve.
        /// </summary>
        public bool IsOfficiallyDocumented { get; set; }
    }

    /// <summary>
    /// Keys must match the catalog name exactly under the dictionary's default case-sensitive
    /// comparer; airframes that share a drone enum are told apart only by sub-enum and payload.
    /// </summary>
    private static readonly Dictionary<string, DroneIdentity> OfficialEnterpriseIdentities = new()
    {
        // Flagships / industrial line.
        ["M350 RTK"] = new DroneIdentity { DroneEnumValue = 89, DroneSubEnumValue = 0, IsOfficiallyDocumented = true },
        ["M300 RTK"] = new DroneIdentity { DroneEnumValue = 60, DroneSubEnumValue = 0, IsOfficiallyDocumented = true },

        // Matrice 30 line (M30/M30T). Enum 67 is shared across M30/M30T;
        // the sub-enum and payload differ.
        ["M30"] = new DroneIdentity { DroneEnumValue = 67, DroneSubEnumValue = 0, PayloadEnumValue = 52, IsOfficiallyDocumented = true },
        ["M30T"] = new DroneIdentity { DroneEnumValue = 67, DroneSubEnumValue = 1, PayloadEnumValue = 53, IsOfficiallyDocumented = true },

        // Matrice 3 family (M3E/M3T/M3M enum 77; M3D/M3TD enum 91),
        // split by sub-enum.
        ["M3E"] = new DroneIdentity { DroneEnumValue = 77, DroneSubEnumValue = 0, PayloadEnumValue = 66, IsOfficiallyDocumented = true },
        ["M3T"] = new DroneIdentity { DroneEnumValue = 77, DroneSubEnumValue = 1, PayloadEnumValue = 67, IsOfficiallyDocumented = true },
        ["M3M"] = new DroneIdentity { DroneEnumValue = 77, DroneSubEnumValue = 2, PayloadEnumValue = 68, IsOfficiallyDocumented = true },
        ["M3D"] = new DroneIdentity { DroneEnumValue = 91, DroneSubEnumValue = 0, PayloadEnumValue = 80, IsOfficiallyDocumented = true },
        ["M3TD"] = new DroneIdentity { DroneEnumValue = 91, DroneSubEnumValue = 1, PayloadEnumValue = 81, IsOfficiallyDocumented = true },
    };

    /// <summary>
    /// Default heights in meters; the return-to-home height WpmlExporter writes is the larger of
    /// the configured value and the mission's maximum altitude plus 20 m.
    /// </summary>
    public const double DefaultTakeOffSecurityHeightMeters = 20.0;
    public const double DefaultGlobalRthHeightMeters = 100.0;

    /// <summary>
    /// Fallback drone enum for consumer airframes not listed above,
    /// used with sub-enum 0 and no payload. Not an officially documented value.
    /// </summary>
    private const int CommunityConsumerDroneEnum = 68;

    /// <summary>
    /// A known name returns the shared table instance, so changing its properties changes every
    /// later lookup of that name; a null or unknown name gets a new fallback each call, with
    /// sub-enum 0 and no payload.
    /// </summary>
    public static DroneIdentity Resolve(string? droneCatalogName)
    {
        if (droneCatalogName != null && OfficialEnterpriseIdentities.TryGetValue(droneCatalogName, out var identity))
            return identity;

        return new DroneIdentity
        {
            DroneEnumValue = CommunityConsumerDroneEnum,
            DroneSubEnumValue = 0,
            PayloadEnumValue = null,
            IsOfficiallyDocumented = false,
        };
    }
}
