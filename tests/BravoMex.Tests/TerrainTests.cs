/*
 * Checks terrain following, the ground-height checklist and the export guards in
 * MissionEditorControl against the ground heights served by the local StandIn server. Each editor
 * is built by writing its private fields by reflection before a KML area is imported, so the
 * generated route already uses them. Ground heights load in the background, so tests poll the
 * private elevation state before reading results. One test stops the server to cover the
 * network-failure path and restarts it on the same port in a finally block.
 */
using System.Reflection;
using BravoMex;

namespace BravoMex.Tests;

/// <summary>Terrain following and the ground check, against the stand-in's computed terrain.</summary>
public class TerrainTests
{
    private const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Instance;
    private static readonly GeoPoint Takeoff = new(-6.9189, 107.6177);

    private static void Set(object editor, string field, object? value) => typeof(MissionEditorControl).GetField(field, Flags)!.SetValue(editor, value);

    private static (MissionEditorControl, List<string>) EditorOver(string kml, GeoPoint? takeoff, bool terrain = false, double altitude = 80)
    {
        var (editor, messages) = EditorTests.NewEditor();
        // Fields are set before ImportKml so the route made on import uses this takeoff point,
        // mode and altitude.
        Set(editor, "_license", new LicenseStatus { IsPro = true });
        Set(editor, "_takeoffPoint", takeoff);
        Set(editor, "_terrainFollowing", terrain);
        Set(editor, "_altitude", altitude);
        editor.ImportKml(EditorTests.WriteKml(kml));
        return (editor, messages);
    }

    private static string Area => File.ReadAllText(Path.Combine(StandIn.Root, "tests", "BravoMex.Tests", "area.kml"));

    private static void WaitForElevations(MissionEditorControl editor)
    {
        // Polls every 100 ms, at most 100 times (about 10 s), while the state reads Loading or
        // None.
        for (int i = 0; i < 100 && StandIn.Private<object>(editor, "_elevation").ToString() is "Loading" or "None"; i++) Thread.Sleep(100);
    }

    private static List<string> Checklist(MissionEditorControl editor)
    {
        // Step 4 is where the editor fills its content panel with checklist rows, read here by
        // their accessible names.
        StandIn.Call(editor, "GoToStep", 4);
        return StandIn.Private<FlowLayoutPanel>(editor, "_content").Controls.OfType<ChecklistRow>().Select(r => r.AccessibleName).ToList();
    }

    [Fact]
    public void RisingGround_IsReported_AndTerrainFollowingHeightsFollowIt()
    {
        var (editor, _) = EditorOver(Area, Takeoff);
        WaitForElevations(editor);
        // The message is formatted with a marker character in place of its argument, and the text
        // before the marker is the fixed prefix to look for.
        var rise = Localization.T("editor.check_ground_rise", "\u0001").Split('\u0001')[0];
        Assert.Contains(Checklist(editor), r => r.StartsWith(rise));

        var (following, _) = EditorOver(Area, Takeoff, terrain: true);
        WaitForElevations(following);
        Assert.StartsWith(Localization.T("editor.check_terrain_on"), Checklist(following).First(r => r.StartsWith(Localization.T("editor.check_terrain_on"))));
        // A denser route while the old ground heights are loaded: they must not be read for it.
        var count = StandIn.Private<GridMissionResult>(following, "_result").Waypoints.Count;
        // A higher side overlap gives more waypoints, so the ground heights loaded for the old
        // route no longer match.
        Set(following, "_sideOverlap", 85.0);
        StandIn.Call(following, "Regenerate");
        Assert.True(StandIn.Private<GridMissionResult>(following, "_result").Waypoints.Count > count);
        WaitForElevations(following);
        var kmz = Path.GetTempFileName() + ".kmz";
        following.ExportKmz(kmz);
        var exported = WpmlImporter.ImportMission(kmz).Waypoints;
        var ground = StandIn.Private<double[]>(following, "_ground");
        var takeoffGround = StandIn.Private<double>(following, "_takeoffGround");
        Assert.True(exported.Select(w => w.Altitude).Distinct().Count() > 3);
        // Each height is the set 80 m plus that waypoint's ground minus the takeoff ground, so the
        // route follows the terrain.
        for (int i = 0; i < exported.Count; i++) Assert.Equal(80 + ground[i] - takeoffGround, exported[i].Altitude, 6);
    }

    [Fact]
    public void TerrainFollowing_HoldsExportBack_WithoutTakeoff_WithTheServerDown_AndOutsideCoverage()
    {
        var (noTakeoff, messages) = EditorOver(Area, null, terrain: true);
        var kmz = Path.GetTempFileName() + ".kmz";
        // The file is removed first so the final assertion shows that no blocked export created
        // it.
        File.Delete(kmz);
        noTakeoff.ExportKmz(kmz);
        Assert.Equal(Localization.T("error.terrain_needs_takeoff_msg"), messages.Single());

        var port = StandIn.Stop();
        try
        {
            // The area and takeoff are moved in latitude, and with the server down their ground
            // heights cannot load.
            var (down, downMessages) = EditorOver(Area.Replace("-6.91", "-6.81"), new GeoPoint(-6.8189, 107.6177), terrain: true);
            WaitForElevations(down);
            Assert.StartsWith(Localization.T("status.elevation_failed"), StandIn.Private<Label>(down, "_statusLabel").Text);
            down.ExportKmz(kmz);
            // Only the part before the first colon is compared, because the text after it is the
            // failure detail.
            Assert.StartsWith(Localization.T("error.elevation_fetch_failed_msg", "").Split(':')[0], downMessages.Single());
        }
        finally
        {
            // Restarting on the old port keeps the environment addresses set earlier valid for the
            // tests that follow.
            StandIn.Start(port);
        }

        // With latitude moved to -70.91 the server has no ground data, so the status must end with
        // this exception's message.
        var (outside, _) = EditorOver(Area.Replace("-6.91", "-70.91"), new GeoPoint(-70.9189, 107.6177));
        WaitForElevations(outside);
        Assert.EndsWith(new ElevationLookupException("Data elevasi tidak tersedia untuk sebagian titik (di luar cakupan SRTM atau di atas laut).").Message, StandIn.Private<Label>(outside, "_statusLabel").Text);
        Assert.False(File.Exists(kmz));
    }

    [Fact]
    public void AboveLegalHeight_AsksFirst_AndNoStopsTheExport()
    {
        var (editor, messages) = EditorOver(Area, null, altitude: 150);
        var kmz = Path.GetTempFileName() + ".kmz";
        File.Delete(kmz);
        editor.ExportKmz(kmz);
        // Without a takeoff point at 150 m the export stops at a message carrying 150 and 120, and
        // no file is written.
        Assert.Equal(Localization.T("error.above_legal_height_msg", "150", 120), messages.Single());
        Assert.False(File.Exists(kmz));
    }

    [Fact]
    public void AltitudeRule_GroundAboveAndBelowTakeoff_AndTheClearanceGuard()
    {
        var (editor, messages) = EditorOver(Area, null, terrain: true, altitude: 60);
        var count = StandIn.Private<GridMissionResult>(editor, "_result").Waypoints.Count;
        Set(editor, "_takeoffPoint", Takeoff);
        // Worked values: with 60 m set and takeoff ground 800, ground 850 gives 60 + 50 = 110 m
        // and ground 790 gives 60 − 10 = 50 m.
        Set(editor, "_takeoffGround", 800.0);
        Set(editor, "_ground", Enumerable.Range(0, count).Select(i => i % 2 == 0 ? 850.0 : 790.0).ToArray());
        // The private nested Elevation enum is set to Loaded so the config uses the heights
        // written above instead of waiting for a fetch.
        Set(editor, "_elevation", Enum.Parse(typeof(MissionEditorControl).GetNestedType("Elevation", BindingFlags.NonPublic)!, "Loaded"));
        var config = (MissionConfig)StandIn.Call(editor, "BuildMissionConfig")!;
        Assert.Equal(110, config.Waypoints[0].Altitude);
        Assert.Equal(50, config.Waypoints[1].Altitude);

        // With terrain following off, the 850 m ground is flagged as a danger and the 790 m ground
        // as below takeoff.
        Set(editor, "_terrainFollowing", false);
        Assert.Contains(Checklist(editor), r => r.StartsWith(Localization.T("editor.check_ground_danger")));
        Assert.Contains(Checklist(editor), r => r.StartsWith(Localization.T("editor.check_below_takeoff")));
        editor.ExportKmz(Path.GetTempFileName() + ".kmz");
        // The export is refused with a ground-too-close message carrying 50 and 10, and it is the
        // only message shown.
        Assert.Equal(Localization.T("error.ground_too_close_msg", "50", "10"), messages.Single());
    }
}
