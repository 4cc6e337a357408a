namespace BravoMex;

/// <summary>
/// Any property left unset keeps the default shown here.
/// </summary>
public class GridMissionOptions
{
    /// <summary>Height above the pilot's own launch point (take-off), not above the actual ground per waypoint.</summary>
    public double AltitudeMeters { get; set; } = 80.0;
    /// <summary>
    /// This is a percentage, not a fraction, so the default 75.0 means three quarters.
    /// </summary>
    public double FrontOverlapPercent { get; set; } = 75.0;
    public double SideOverlapPercent { get; set; } = 65.0;
    /// <summary>
    /// At the default 8 m/s, a 1 km line takes 125 s.
    /// </summary>
    public double SpeedMetersPerSecond { get; set; } = 8.0;
    public DroneCameraSpec Camera { get; set; } = DroneCatalog.MavicClassic3;

    /// <summary>
    /// Extra time spent hovering at each photo stop (settling vibration, confirming focus/shutter)
    /// on a stop-and-go mission. 0 disables it entirely — continuous photo capture needs no per-photo hover.
    /// </summary>
    public double HoverSecondsPerPhoto { get; set; } = 0;

    /// <summary>Takeoff point flown first before the survey mission starts. Null = no takeoff waypoint.</summary>
    public GeoPoint? TakeoffPoint { get; set; }

    /// <summary>
    /// There is no initializer, so this defaults to the enum's zero-valued member.
    /// </summary>
    public WaypointPathType PathType { get; set; }

    /// <summary>
    /// Cross both flight directions (the full grid, "Crosshatch" mode) instead of only
    /// the grid's minimal lane count. Opt-in, but meaningfully higher quality for
    /// photogrammetry/3D-reconstruction use — shooting the same ground from a second heading
    /// is how 3D software resolves tilt/sway error that a single direction can't control.
    /// </summary>
    public bool Crosshatch { get; set; } = false;

    /// <summary>
    /// Angle (degrees) of the flight lines, instead of the convex hull's minimum-area-rectangle
    /// orientation; 0 = that orientation (the editor's "auto").
    /// </summary>
    public double FlightAngleDegrees { get; set; }

    /// <summary>
    /// 3D scan options (the 3D Area passes or an Orbit), see <see cref="Survey3DOptions"/>. Null = off (default).
    /// </summary>
    public Survey3DOptions? Survey3D { get; set; } = null;
}

/// <summary>Rough output metrics from a 2D/3D survey mission plan.</summary>
public class GridMissionResult
{
    /// <summary>
    /// There is no initializer, so this is null on a new instance until it is assigned.
    /// </summary>
    public List<GeoPoint> Waypoints { get; set; }
    public double GsdCmPerPixel { get; set; }
    public double AreaHectares { get; set; }
    public double DistanceMeters { get; set; }
    public TimeSpan EstimatedDuration { get; set; }
    public int BatteryCount { get; set; }
    public double PhotoSpacingMeters { get; set; }

    /// <summary>Optional per-waypoint metadata (altitudes, gimbal pitches, headings).</summary>
    public double[]? Altitudes { get; set; }
    /// <summary>
    /// Like Altitudes, these arrays may be null, so check them before indexing.
    /// </summary>
    public double[]? GimbalPitches { get; set; }
    public double[]? Headings { get; set; }
}
