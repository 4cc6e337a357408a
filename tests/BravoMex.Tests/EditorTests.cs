/*
 * Tests the mission editor end to end. Each test imports a KML or KMZ area, sets options,
 * generates the grid, and exports a KMZ. The KMZ is checked either by parsing waylines.wpml or by
 * running the program's --wpml-test reader on it. NewEditor and WriteKml are shared with
 * EditorModesTests. NewEditor swaps the editor's message box for a recorder that answers No, so
 * each error path is checked by the localized text it shows.
 */
using System.IO.Compression;
using System.Xml.Linq;
using BravoMex;

namespace BravoMex.Tests;

/// <summary>The map editor, created and driven the way DashboardForm and Program's snapshot commands do.</summary>
public class EditorTests
{
    /// <summary>
    /// A four-corner area written as lon,lat,alt, with the first point repeated at the end to close
    /// the ring.
    /// </summary>
    private static readonly string Kml = """
        <kml xmlns="http://www.opengis.net/kml/2.2"><Document><Placemark><Polygon><outerBoundaryIs><LinearRing><coordinates>
        107.6180,-6.9164,0 107.6202,-6.9165,0 107.6203,-6.9186,0 107.6179,-6.9185,0 107.6180,-6.9164,0
        </coordinates></LinearRing></outerBoundaryIs></Polygon></Placemark></Document></kml>
        """;

    internal static (MissionEditorControl Editor, List<string> Messages) NewEditor(SupabaseSession? session = null, MissionRecord? mission = null)
    {
        // No message loop runs here: keep awaits off the WinForms context a control would install.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        var editor = new MissionEditorControl(session, mission);
        var messages = new List<string>();
        // Records every message and answers No, so no dialog blocks the test.
        editor.ShowMessage = (text, title, buttons) => { messages.Add(text); return DialogResult.No; };
        return (editor, messages);
    }

    internal static string WriteKml(string text, string ext = ".kml")
    {
        var path = Path.GetTempFileName() + ext;
        // For .kmz the text becomes a zip entry named doc.kml. Any other extension gets the text
        // written as it is.
        if (ext == ".kmz")
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("doc.kml").Open())) writer.Write(text);
        else File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void ImportPickDroneGenerateExport_KmzHoldsChosenAltitudeAndSpeed()
    {
        var (editor, messages) = NewEditor();
        editor.ImportKml(WriteKml(Kml, ".kmz"));
        // The closing point is dropped on import, so five coordinates give four corners.
        Assert.Equal(4, StandIn.Private<List<GeoPoint>>(editor, "_surveyPolygon").Count);
        // Drone, altitude and speed are written straight into private fields, bypassing the step
        // UI, before GenerateMission reads them.
        typeof(MissionEditorControl).GetField("_drone", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(editor, DroneCatalog.Mini4Pro);
        typeof(MissionEditorControl).GetField("_altitude", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(editor, 65.0);
        typeof(MissionEditorControl).GetField("_speed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(editor, 6.0);
        StandIn.Call(editor, "GenerateMission");
        var kmz = Path.GetTempFileName() + ".kmz";
        editor.ExportKmz(kmz);

        var output = StandIn.RunProgram("--wpml-test", kmz);
        // Both the reader's summary and its per-waypoint line must show 65 m and 6 m/s, and no
        // error message may have appeared.
        Assert.Contains("Speed: 6, Altitude (first wp): 65", output);
        Assert.Contains("alt 65 m  speed 6 m/s", output);
        Assert.Empty(messages);
    }

    [Fact]
    public void OpenWpml_ExportsItAgain()
    {
        // The console demo writes mission.kmz next to the test binaries, and that file is opened
        // below.
        StandIn.RunProgram("--console-demo");
        var (editor, _) = NewEditor();
        editor.OpenWpml(Path.Combine(AppContext.BaseDirectory, "mission.kmz"));
        var kmz = Path.GetTempFileName() + ".kmz";
        editor.ExportKmz(kmz);
        var again = WpmlImporter.ImportMission(kmz);
        // Re-importing the re-exported file must keep the waypoint altitudes 30, 35, 40, 35.
        Assert.Equal(new[] { 30.0, 35, 40, 35 }, again.Waypoints.Select(w => w.Altitude));
    }

    [Fact]
    public async Task NoArea_NoPolygon_NoSession_EachShowsItsMessage()
    {
        var (editor, messages) = NewEditor();
        // Each call hits one guard in turn: generating with no area, exporting with no mission,
        // saving with no session, and importing a KML holding only a point.
        StandIn.Call(editor, "GenerateMission");
        editor.ExportKmz(Path.GetTempFileName());
        await editor.SaveToDashboardAsync("x");
        editor.ImportKml(WriteKml("<kml xmlns=\"http://www.opengis.net/kml/2.2\"><Document><Placemark><Point><coordinates>107,-6</coordinates></Point></Placemark></Document></kml>"));
        Assert.Equal(new[] { "error.no_area_msg", "error.no_mission_to_export_msg", "error.not_logged_in_msg" }.Select(k => Localization.T(k)), messages.Take(3));
        // The import failure carries detail after its fixed text, so only the start is compared.
        Assert.StartsWith(Localization.T("error.import_failed_msg", ""), messages[3]);
    }

    [Fact]
    public async Task SaveNewMission_AsksTheTrialFirst_AndTheRefusalSavesNothing()
    {
        // StandIn's signed-in user has used the trial, so saving a new mission is refused and the
        // store stays empty.
        var session = await StandIn.SignInAsync();
        MissionHistoryStore.ReplaceAll(session.User!.Id, new List<MissionRecord>());
        var (editor, messages) = NewEditor(session);
        editor.ImportKml(WriteKml(Kml));
        await editor.SaveToDashboardAsync("Trial try");
        Assert.Equal(Localization.T("error.trial_exhausted_msg"), messages.Single());
        Assert.Empty(MissionHistoryStore.LoadAll(session.User.Id));
    }

    [Fact]
    public async Task SavedMission_OpensWithItsAreaAndSettings_AndBackIsRaised()
    {
        var user = "open-" + Guid.NewGuid().ToString("N");
        StandIn.RunProgram("--mission-seed-test", user);
        var record = MissionHistoryStore.LoadAll(user).Single();
        // A takeoff point set on the record must come through to the editor.
        record.Takeoff = new GeoPointDto { Lat = -6.9176, Lng = 107.6618 };
        var (editor, messages) = NewEditor(new SupabaseSession { User = new SupabaseUser { Id = user } }, record);
        // Opening a saved mission restores the area, drone and takeoff and regenerates the route
        // straight away.
        Assert.Equal(4, StandIn.Private<List<GeoPoint>>(editor, "_surveyPolygon").Count);
        Assert.Equal(DroneCatalog.Air3, StandIn.Private<DroneCameraSpec>(editor, "_drone"));
        Assert.NotNull(StandIn.Private<GeoPoint?>(editor, "_takeoffPoint"));
        Assert.NotNull(StandIn.Private<GridMissionResult>(editor, "_result"));
        bool back = false;
        editor.BackRequested += () => back = true;
        // Clicking the dashboard button raises BackRequested.
        var backButton = editor.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<PillButton>()).First(b => b.Text == Localization.T("editor.dashboard"));
        backButton.PerformClick();
        Assert.True(back);

        // A corrupt mission file makes the save fail, reported with the save-failed message
        // prefix.
        File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorriMexMapper", "missions_" + user + ".json"), "[{");
        await editor.SaveToDashboardAsync("Renamed");
        Assert.StartsWith(Localization.T("error.save_failed_msg", ""), messages.Single());
    }

    [Fact]
    public void KmlImport_TakesFirstPolygon_DropsClosingPoint()
    {
        // A second polygon is appended; only the first is taken, with its closing point removed.
        var two = Kml.Replace("</Document>", "<Placemark><Polygon><outerBoundaryIs><LinearRing><coordinates>1,1 2,2 3,1 1,1</coordinates></LinearRing></outerBoundaryIs></Polygon></Placemark></Document>");
        var points = KmlImporter.ImportFirstPolygon(WriteKml(two));
        Assert.Equal(4, points.Count);
        // Latitude comes from the second coordinate of each lon,lat pair: -6.9164 first and
        // -6.9185 last.
        Assert.Equal(-6.9164, points[0].Latitude);
        Assert.Equal(-6.9185, points[3].Latitude);
    }

    [Fact]
    public void StepOptions_ReachRouteAndKmz()
    {
        var (editor, _) = NewEditor();
        editor.ImportKml(WriteKml(Kml));
        var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        // Path type, finish action index 2 and a -70 pitch are set directly on the editor.
        typeof(MissionEditorControl).GetField("_pathType", flags)!.SetValue(editor, WaypointPathType.TurnOnly);
        typeof(MissionEditorControl).GetField("_finishAction", flags)!.SetValue(editor, 2);
        typeof(MissionEditorControl).GetField("_gimbalPitch", flags)!.SetValue(editor, -70.0);
        StandIn.Call(editor, "GenerateMission");
        var kmz = Path.GetTempFileName() + ".kmz";
        editor.ExportKmz(kmz);
        using var zip = ZipFile.OpenRead(kmz);
        var xml = XDocument.Load(zip.Entries.Single(e => e.FullName.EndsWith("waylines.wpml")).Open());
        string Value(string name) => xml.Descendants().First(e => e.Name.LocalName == name).Value;
        // Finish action 2 exports as autoLand, the pitch is written as -70, and at least one
        // action is triggered by multipleDistance.
        Assert.Equal("autoLand", Value("finishAction"));
        Assert.Equal("-70", Value("gimbalPitchRotateAngle"));
        Assert.Contains(xml.Descendants(), e => e.Name.LocalName == "actionTriggerType" && e.Value == "multipleDistance");
    }
}
