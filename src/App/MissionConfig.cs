/*
 * Plain data holders for a waypoint mission: the mission-wide settings with their ordered Waypoint
 * list, one waypoint's position and flight values, and the options given to a WPML export. Nothing
 * here validates values. MaxAltitude and Waypoint.ToString are the only members that compute
 * anything.
 */
using System.Globalization;

namespace BravoMex;

public class MissionConfig
{
    public string Name { get; set; } = "";
    public string DroneName { get; set; } = "";
    public double Altitude { get; set; }
    public double Speed { get; set; }
    public double Heading { get; set; }
    public double GimbalPitch { get; set; } = -90;
    public List<Waypoint> Waypoints { get; set; } = new();
    /// <summary>"Full" or "TurnOnly", as <see cref="WaypointPathType"/> names them.</summary>
    public string PathType { get; set; } = "Full";
    public double PhotoSpacingMeters { get; set; }

    /// <summary>
    /// Highest waypoint altitude, or the mission Altitude when there are no waypoints; e.g.
    /// waypoints at 80, 120 and 95 give 120.
    /// </summary>
    public double MaxAltitude => Waypoints.Count == 0 ? Altitude : Waypoints.Max(w => w.Altitude);
}

public class Waypoint
{
    public int Index { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double Altitude { get; set; }
    public double Speed { get; set; }
    public double Heading { get; set; }
    /// <summary>Per-waypoint gimbal pitch; null = the mission's.</summary>
    public double? GimbalPitch { get; set; }
    /// <summary>Turn the aircraft to <see cref="Heading"/> instead of following the wayline.</summary>
    public bool FaceHeading { get; set; }

    /// <summary>
    /// The invariant culture keeps a point as the decimal separator. Coordinates get six decimals,
    /// and the gimbal part is appended only when GimbalPitch has a value, e.g. "WP3: 52.100000,
    /// 4.300000  alt 60 m  speed 5 m/s  heading 90°".
    /// </summary>
    public override string ToString() => string.Format(CultureInfo.InvariantCulture,
        "WP{0}: {1:F6}, {2:F6}  alt {3} m  speed {4} m/s  heading {5}°{6}",
        Index, Latitude, Longitude, Altitude, Speed, Heading, GimbalPitch is double p ? $"  gimbal {p.ToString(CultureInfo.InvariantCulture)}°" : "");
}

public class WpmlExportOptions
{
    public string Author { get; set; } = "NorriMex Mapper";
    /// <summary>
    /// Author and ExecuteHeightMode default to literals; the other string defaults are
    /// WpmlReference constants, and the two heights take its numeric defaults.
    /// </summary>
    public string FlyToWaylineMode { get; set; } = WpmlReference.FlyToWaylineMode.Safely;
    public string FinishAction { get; set; } = WpmlReference.FinishAction.GoHome;
    public string ExitOnRCLost { get; set; } = WpmlReference.RcLostExitMode.ExecuteLostAction;
    public string ExecuteRCLostAction { get; set; } = WpmlReference.RcLostAction.GoBack;
    public double TakeOffSecurityHeightMeters { get; set; } = WpmlReference.DefaultTakeOffSecurityHeightMeters;
    public double GlobalRthHeightMeters { get; set; } = WpmlReference.DefaultGlobalRthHeightMeters;
    public string ExecuteHeightMode { get; set; } = "relativeToStartPoint";
    public bool IncludeHoverAndPhoto { get; set; } = true;
    public double HoverSeconds { get; set; } = 1;
}
