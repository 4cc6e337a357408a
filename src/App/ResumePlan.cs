/*
 * Plain data holder for a resume point: stop index and points, progress values, remaining
 * waypoints and the path done; both lists start empty, not null.
 */
namespace BravoMex;

public sealed class ResumePlan
{
    public int StopIndex { get; set; }
    public GeoPoint StopPoint { get; set; }
    public GeoPoint StartPoint { get; set; }
    public double DoneFraction { get; set; }
    public double RemainingMeters { get; set; }
    public bool Finished { get; set; }
    public List<Waypoint> Remaining { get; set; } = new();
    public List<GeoPoint> DonePath { get; set; } = new();
}
