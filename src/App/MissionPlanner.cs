/*
 * Builds a sample four-waypoint mission, checks a mission's required fields, and renders it as
 * text. BuildMissionSummary reads Waypoints.Count without a null check, so run Validate first on
 * missions built elsewhere.
 */
using System.Globalization;

namespace BravoMex;

public class MissionPlanner
{
    public MissionConfig CreateDefaultMission()
    {
        // Mission-level altitude, speed and heading equal those of the first waypoint, and every
        // default value passes Validate.
        return new MissionConfig
        {
            Name = "Mission 01",
            Altitude = 30,
            Speed = 8,
            Heading = 0,
            GimbalPitch = -30,
            Waypoints = new List<Waypoint>
            {
                new() { Index = 1, Latitude = -6.890000, Longitude = 107.610000, Altitude = 30, Speed = 8, Heading = 0 },
                new() { Index = 2, Latitude = -6.898000, Longitude = 107.614000, Altitude = 35, Speed = 7, Heading = 15 },
                new() { Index = 3, Latitude = -6.903000, Longitude = 107.620000, Altitude = 40, Speed = 9, Heading = 45 },
                new() { Index = 4, Latitude = -6.910000, Longitude = 107.618000, Altitude = 35, Speed = 8, Heading = 90 }
            }
        };
    }

    public void Validate(MissionConfig mission)
    {
        // Checks run in order and throw on the first failure; a waypoint altitude of zero passes,
        // and waypoint speed, heading and coordinates go unchecked.
        if (mission == null) throw new ArgumentNullException(nameof(mission));
        if (string.IsNullOrWhiteSpace(mission.Name)) throw new InvalidOperationException("Mission name is required.");
        if (mission.Waypoints == null || mission.Waypoints.Count == 0) throw new InvalidOperationException("Mission must contain at least one waypoint.");
        if (mission.Speed <= 0) throw new InvalidOperationException("Mission speed must be greater than zero.");

        foreach (var waypoint in mission.Waypoints)
        {
            if (waypoint.Altitude < 0)
                throw new InvalidOperationException($"Waypoint {waypoint.Index} altitude can't be negative.");
        }
    }

    public string BuildMissionSummary(MissionConfig mission)
    {
        // Invariant culture prints decimals such as 8.5 with a dot; the header ends in a newline
        // and waypoint lines are joined by newlines, so no trailing newline.
        return string.Format(CultureInfo.InvariantCulture,
            "Mission: {0}\nDrone: {1}\nAltitude: {2} m\nSpeed: {3} m/s\nHeading: {4}°\nGimbal: {5}°\nWaypoint count: {6}\n",
            mission.Name, mission.DroneName, mission.Altitude, mission.Speed, mission.Heading, mission.GimbalPitch, mission.Waypoints.Count)
            + string.Join("\n", mission.Waypoints.Select(w => w.ToString()));
    }
}
