/*
 * Runs the built program as a separate process with each test-mode switch and checks what it
 * prints, and also calls the mission, grid, export, import and history types directly. Several
 * tests chain runs: a first run writes mission.kmz next to the program, and the next run reads
 * that file back. The planning and validation checks build fresh default missions and change them
 * inline through the Let helper at the bottom. The grid check works the expected spacing out by
 * hand from the same numbers passed in.
 */
using System.IO.Compression;
using System.Xml.Linq;
using BravoMex;

namespace BravoMex.Tests;

public class MissionJobsTests
{
    [Fact]
    public void ConsoleDemo_PrintsSummary_AndItsKmzReadsBack()
    {
        // The console demo writes mission.kmz into the program's base directory, and the
        // --wpml-test run below reads that same file.
        var output = StandIn.RunProgram("--console-demo");
        Assert.Contains("Mission: Mission 01", output);
        Assert.Contains("Waypoint count: 4", output);
        var kmz = Path.Combine(AppContext.BaseDirectory, "mission.kmz");
        var read = StandIn.RunProgram("--wpml-test", kmz);
        Assert.Contains("Waypoints: 4", read);
        // Heading and speed per waypoint must survive the trip through the written archive, not
        // only the count.
        Assert.Contains("alt 40 m  speed 9 m/s  heading 45°", read);
    }

    [Fact]
    public void GridTest_PrintsStats()
    {
        var output = StandIn.RunProgram("--grid-test");
        foreach (var label in new[] { "GSD:", "Area: 0.64 ha", "Points:", "Distance:", "Duration:", "Batteries: 1x" })
            Assert.Contains(label, output);
    }

    [Fact]
    public void WpmlTest_ReadsPlainWpml_AndReportsUsageAndEmptyFiles()
    {
        // With no file argument the program prints its usage line instead of failing.
        Assert.Contains("Usage: --wpml-test", StandIn.RunProgram("--wpml-test"));

        var kmz = Path.GetTempFileName() + ".kmz";
        // Writes the default four-waypoint mission, then extracts its waylines.wpml entry into a
        // bare file, so the reader is tested on plain WPML as well as on a zipped KMZ.
        new MissionPlanner().CreateDefaultMission().Let(m => WpmlExporter.Export(m, kmz, null));
        var wpml = Path.GetTempFileName() + ".wpml";
        using (var archive = ZipFile.OpenRead(kmz))
            archive.Entries.Single(e => e.FullName.EndsWith("waylines.wpml")).ExtractToFile(wpml, true);
        Assert.Contains("Waypoints: 4", StandIn.RunProgram("--wpml-test", wpml));

        // A valid KML document with no placemarks must give the explicit failure line, not an
        // empty list.
        File.WriteAllText(wpml, "<kml xmlns=\"http://www.opengis.net/kml/2.2\"><Document/></kml>");
        Assert.Contains("FAILED: No waypoints found", StandIn.RunProgram("--wpml-test", wpml));
    }

    [Fact]
    public void MissionSeedTest_WritesOneMission_AndNeedsAnId()
    {
        // A fresh id per run keeps this user's history file empty at the start, so exactly one
        // mission is expected after seeding.
        var user = "seed-" + Guid.NewGuid().ToString("N");
        Assert.Contains("Total missions for user: 1", StandIn.RunProgram("--mission-seed-test", user));
        Assert.Equal("Antapani Test", MissionHistoryStore.LoadAll(user).Single().Name);
        Assert.Contains("Usage:", StandIn.RunProgram("--mission-seed-test"));

        // The history store keeps one JSON file per user under the local application data folder;
        // this path names that file so it can be overwritten.
        var unreadable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorriMexMapper", "missions_" + user + ".json");
        // Truncated JSON: the seed run must stop before it reports a total, and Delete must throw
        // rather than replace the unreadable file.
        File.WriteAllText(unreadable, "[{\"Id\":\"a1\",\"Name\":\"Kebun A\"");
        Assert.DoesNotContain("Total missions for user", StandIn.RunProgram("--mission-seed-test", user));
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => MissionHistoryStore.Delete(user, "a1"));
        // The file is byte-for-byte unchanged, so a failed read never leads to the user's data
        // being overwritten.
        Assert.Equal("[{\"Id\":\"a1\",\"Name\":\"Kebun A\"", File.ReadAllText(unreadable));
    }

    [Fact]
    public void DuplicateSelfTest_AllChecksHold()
    {
        var file = Path.GetTempFileName();
        // The self-test writes one check per line to the given file instead of printing, and all
        // six lines are compared in order.
        StandIn.RunProgram("--duplicate-selftest", file);
        Assert.Equal(new[] { "count=2 (expect 2)", "newId=True", "name=Survey Uji (salinan)", "createdToday=True", "sameContent=True", "sourceUnchanged=True" },
            File.ReadAllLines(file));
    }

    [Fact]
    public void WpmlRoundTrip_KeepsPerWaypointAltitudeSpeedAndHeading()
    {
        // The waypoints differ from the mission speed and from each other, including a negative
        // heading, so a reader that fell back to mission-wide defaults would fail.
        var mission = new MissionConfig
        {
            Name = "R", Speed = 6, Waypoints =
            {
                new Waypoint { Latitude = -6.9, Longitude = 107.6, Altitude = 55.5, Speed = 4.5, Heading = -120, FaceHeading = true },
                new Waypoint { Latitude = -6.91, Longitude = 107.61, Altitude = 70, Speed = 6, Heading = 30 },
            },
        };
        var kmz = Path.GetTempFileName() + ".kmz";
        WpmlExporter.Export(mission, kmz, null);
        var back = WpmlImporter.ImportMission(kmz);
        Assert.Equal(new[] { 55.5, 70 }, back.Waypoints.Select(w => w.Altitude));
        Assert.Equal(new[] { 4.5, 6 }, back.Waypoints.Select(w => w.Speed));
        Assert.Equal(new[] { -120.0, 30 }, back.Waypoints.Select(w => w.Heading));
        Assert.Equal(6, back.Speed);

        // With 20 m photo spacing, Full gives 2 action groups and TurnOnly gives 3; every group id
        // must be unique within the file.
        foreach (var pathType in new[] { "Full", "TurnOnly" })
        {
            (mission.PathType, mission.PhotoSpacingMeters) = (pathType, 20);
            WpmlExporter.Export(mission, kmz, null);
            using var archive = ZipFile.OpenRead(kmz);
            var ids = XDocument.Load(archive.Entries.Single(e => e.FullName.EndsWith("waylines.wpml")).Open())
                .Descendants().Where(e => e.Name.LocalName == "actionGroupId").Select(e => e.Value).ToList();
            Assert.Equal(pathType == "Full" ? 2 : 3, ids.Count);
            Assert.Equal(ids.Count, ids.Distinct().Count());
        }
    }

    [Fact]
    public void Validate_RefusesNamelessEmptySlowAndNegativeMissions()
    {
        var planner = new MissionPlanner();
        // Each call builds a new default mission, so one mutation never leaks into the next
        // assertion.
        MissionConfig Valid() => planner.CreateDefaultMission();
        Assert.Throws<InvalidOperationException>(() => planner.Validate(Valid().Let(m => m.Name = " ")));
        Assert.Throws<InvalidOperationException>(() => planner.Validate(Valid().Let(m => m.Waypoints.Clear())));
        Assert.Throws<InvalidOperationException>(() => planner.Validate(Valid().Let(m => m.Speed = 0)));
        Assert.Throws<InvalidOperationException>(() => planner.Validate(Valid().Let(m => m.Waypoints[2].Altitude = -1)));
        // The untouched default mission must pass, which shows each throw above comes from its one
        // change.
        planner.Validate(Valid());
    }

    [Fact]
    public void Grid_LineAndPhotoSpacingFollowOverlapAndSensor()
    {
        // The four corners form a small square about 0.005° on a side.
        var square = new[] { new GeoPoint(-6.9, 107.6), new GeoPoint(-6.9, 107.605), new GeoPoint(-6.905, 107.605), new GeoPoint(-6.905, 107.6) };
        var options = new GridMissionOptions { AltitudeMeters = 100, FrontOverlapPercent = 80, SideOverlapPercent = 70, Camera = DroneCatalog.Mavic3 };
        var result = GridMissionPlanner.Generate(square, options);
        // Worked value: 0.0173 × 100 / (0.01229 × 5280) = 1.73 / 64.8912 ≈ 0.02666 m per pixel, so
        // about 2.666 cm per pixel.
        double gsd = 17.3 / 1000 * 100 / (12.29 / 1000 * 5280);
        Assert.Equal(gsd * 100, result.GsdCmPerPixel, 6);
        // 3956 × 0.02666 × 0.2 ≈ 21.09 m; the factor 0.2 is the 20% of the frame left by 80% front
        // overlap.
        Assert.Equal(3956 * gsd * 0.2, result.PhotoSpacingMeters, 6);
        var denser = GridMissionPlanner.Generate(square, new GridMissionOptions { AltitudeMeters = 100, FrontOverlapPercent = 80, SideOverlapPercent = 85, Camera = DroneCatalog.Mavic3 });
        // Raising side overlap from 70% to 85% halves the leftover from 30% to 15%, so lines are
        // about half as far apart and the waypoint count roughly doubles.
        Assert.True(denser.Waypoints.Count > result.Waypoints.Count * 1.8);
    }
}

internal static class TestExtensions
{
    /// <summary>
    /// Runs the change on the value and returns that same value, so a mission can be changed inside
    /// an expression.
    /// </summary>
    public static T Let<T>(this T value, Action<T> change) { change(value); return value; }
}
