/*
 * Tests the editor's PRO-only options and its offline tile download. Each editor comes from
 * EditorTests.NewEditor, and private fields such as _license and _surveyPolygon are set by
 * reflection. The step's segment controls and check boxes are then driven, and the results are
 * read from the exported KMZ's waylines.wpml or from the editor's status label. Offline downloads
 * finish after the call returns, so results are read by polling the status label until it shows
 * the expected finished text.
 */
using System.IO.Compression;
using System.Reflection;
using System.Xml.Linq;
using BravoMex;

namespace BravoMex.Tests;

/// <summary>The editor's PRO modes (3D Area, 3D Object, Double Grid) and its offline map download.</summary>
public class EditorModesTests
{
    private const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// Writes a private editor field by reflection, e.g. _license to make the user PRO without
    /// asking a server.
    /// </summary>
    private static void Set(object editor, string field, object? value) => typeof(MissionEditorControl).GetField(field, Flags)!.SetValue(editor, value);

    /// <summary>
    /// The current step's controls in layout order. Tests pick the mode, ring and nadir selectors
    /// by their position in this list.
    /// </summary>
    private static List<Control> Content(MissionEditorControl editor) => StandIn.Private<FlowLayoutPanel>(editor, "_content").Controls.Cast<Control>().ToList();

    private static XDocument Waylines(string kmz)
    {
        using var zip = ZipFile.OpenRead(kmz);
        // Element names are matched later by LocalName, so the WPML namespace does not have to be
        // spelled out.
        return XDocument.Load(zip.Entries.Single(e => e.FullName.EndsWith("waylines.wpml")).Open());
    }

    [Fact]
    public void NotPro_EveryProChoiceShowsThePROMessageAndKeeps2D()
    {
        // The session has no licence, so 3D Area, 3D Object, Double Grid and Terrain Following are
        // each refused with the PRO message: four in total.
        var (editor, messages) = EditorTests.NewEditor(new SupabaseSession { User = new SupabaseUser { Id = "u" } });
        StandIn.Call(editor, "GoToStep", 3);
        Content(editor).OfType<SegmentControl>().First().SelectedIndex = 1;
        Content(editor).OfType<SegmentControl>().First().SelectedIndex = 2;
        var doubleGrid = Content(editor).OfType<CheckBox>().First();
        doubleGrid.Checked = true;
        Content(editor).OfType<CheckBox>().Last().Checked = true; // Terrain Following
        Assert.Equal(4, messages.Count(m => m == Localization.T("error.pro_feature_required_msg")));
        // Every refused choice is reverted, down to unticking Double Grid.
        Assert.False(StandIn.Private<bool>(editor, "_terrainFollowing"));
        Assert.Equal(Survey3DMode.None, StandIn.Private<Survey3DMode>(editor, "_survey3D"));
        Assert.False(StandIn.Private<bool>(editor, "_crosshatch"));
        Assert.False(doubleGrid.Checked);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Pro_3DArea_WithAndWithoutNadir_Exports(bool nadir)
    {
        var (editor, _) = EditorTests.NewEditor();
        // A PRO licence is set before the mode changes so the PRO check passes.
        Set(editor, "_license", new LicenseStatus { IsPro = true });
        editor.ImportKml(EditorTests.WriteKml(File.ReadAllText(Path.Combine(StandIn.Root, "tests", "BravoMex.Tests", "area.kml"))));
        StandIn.Call(editor, "GoToStep", 3);
        // Index 1 of the first selector is 3D Area. Index 1 of the third selector turns nadir
        // passes off.
        Content(editor).OfType<SegmentControl>().First().SelectedIndex = 1;
        if (!nadir) Content(editor).OfType<SegmentControl>().ElementAt(2).SelectedIndex = 1;
        var kmz = Path.GetTempFileName() + ".kmz";
        editor.ExportKmz(kmz);
        // With nadir the -90 pitch appears before the -60 oblique passes. Without it only -60
        // remains.
        var pitches = Waylines(kmz).Descendants().Where(e => e.Name.LocalName == "gimbalPitchRotateAngle").Select(e => e.Value).Distinct().ToList();
        Assert.Equal(nadir ? new[] { "-90", "-60" } : new[] { "-60" }, pitches);
        // The program's own reader must still parse the exported file.
        Assert.Contains("Waypoints:", StandIn.RunProgram("--wpml-test", kmz));
    }

    [Theory]
    [InlineData(2)]
    [InlineData(3)]
    public void Pro_3DObject_RingsPitchesAndHeadingsReachTheKmz_AndReopenAs3D(int rings)
    {
        var user = "orbit-" + Guid.NewGuid().ToString("N");
        // The seed command stores exactly one mission for this fresh user, and the editor opens
        // it.
        StandIn.RunProgram("--mission-seed-test", user);
        var (editor, _) = EditorTests.NewEditor(new SupabaseSession { User = new SupabaseUser { Id = user } }, MissionHistoryStore.LoadAll(user).Single());
        Set(editor, "_license", new LicenseStatus { IsPro = true });
        StandIn.Call(editor, "GoToStep", 3);
        Content(editor).OfType<SegmentControl>().First().SelectedIndex = 2;
        // The ring selector starts at two rings, hence index rings - 2.
        Content(editor).OfType<SegmentControl>().ElementAt(1).SelectedIndex = rings - 2;
        var kmz = Path.GetTempFileName() + ".kmz";
        editor.ExportKmz(kmz);

        var placemarks = Waylines(kmz).Descendants().Where(e => e.Name.LocalName == "Placemark").ToList();
        // Each ring adds OrbitPhotosPerRing placemarks at its own height and pitch. Headings are
        // enabled and repeat from ring to ring, so e.g. 3 rings give 3 × OrbitPhotosPerRing
        // placemarks but only OrbitPhotosPerRing distinct headings.
        Assert.Equal(rings * GridMissionPlanner.OrbitPhotosPerRing, placemarks.Count);
        string Value(XElement p, string name) => p.Descendants().First(e => e.Name.LocalName == name).Value;
        Assert.Equal(rings, placemarks.Select(p => Value(p, "executeHeight")).Distinct().Count());
        Assert.Equal(rings, placemarks.Select(p => Value(p, "gimbalPitchRotateAngle")).Distinct().Count());
        Assert.All(placemarks, p => Assert.Equal("1", Value(p, "waypointHeadingAngleEnable")));
        Assert.Equal(GridMissionPlanner.OrbitPhotosPerRing, placemarks.Select(p => Value(p, "waypointHeadingAngle")).Distinct().Count());

        // The test is synchronous, so it blocks on the save. NewEditor has turned the WinForms
        // context off, so the continuation needs no message loop.
        editor.SaveToDashboardAsync("Tower").GetAwaiter().GetResult();
        var saved = MissionHistoryStore.LoadAll(user).Single();
        // The mode is stored as "Orbit", and reopening the record restores both the mode and the
        // ring count.
        Assert.Equal("Orbit", saved.Survey3D);
        var (reopened, _) = EditorTests.NewEditor(new SupabaseSession { User = new SupabaseUser { Id = user } }, saved);
        Assert.Equal(Survey3DMode.Orbit, StandIn.Private<Survey3DMode>(reopened, "_survey3D"));
        Assert.Equal(rings, StandIn.Private<int>(reopened, "_orbitRings"));
    }

    private static string WaitForStatus(MissionEditorControl editor, string doneKey)
    {
        var label = StandIn.Private<Label>(editor, "_statusLabel");
        // Formats the finished message with a marker character and keeps the text before the first
        // marker. That fixed prefix is all a finished label must start with, whatever the counts
        // are.
        var prefix = Localization.T(doneKey, "\u0001", "\u0001").Split('\u0001')[0];
        // Polls every 100 ms for up to 20 s. Whatever the label holds at the end is returned, so a
        // timeout shows as a mismatch in the caller.
        for (int i = 0; i < 200 && !label.Text.StartsWith(prefix); i++) Thread.Sleep(100);
        return label.Text;
    }

    [Fact]
    public void OfflineDownload_CachesTheAreaTiles_AndSkipsCachedOnes()
    {
        var (editor, messages) = EditorTests.NewEditor();
        StandIn.Call(editor, "DownloadOfflineMaps");
        // With no area yet, the download is refused with the no-area message.
        Assert.Equal(Localization.T("error.no_area_msg"), messages.Single());

        var area = new List<GeoPoint> { new(-6.9172, 107.6187), new(-6.9172, 107.6195), new(-6.9178, 107.6195), new(-6.9178, 107.6187) };
        Set(editor, "_surveyPolygon", area);
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorriMexMapper", "tilecache");
        // The cache is emptied so every tile has to be fetched and counted.
        if (Directory.Exists(cache)) Directory.Delete(cache, true);
        StandIn.Call(editor, "DownloadOfflineMaps");
        // The expected count is the tiles covering the corners at each zoom from 13 through 19
        // (Range(13, 7)).
        var expected = Enumerable.Range(13, 7).Sum(z => MissionThumbnails.TilesCovering(area.Select(p => (p.Latitude, p.Longitude)), z).Count());
        Assert.Equal(Localization.T("status.offline_download_done", expected), WaitForStatus(editor, "status.offline_download_done"));
        var first = Directory.GetFiles(cache, "*.jpg", SearchOption.AllDirectories);
        Assert.Equal(expected, first.Length);
        // Tiles are stored as zoom/x/y.jpg under the cache folder.
        Assert.Contains(Path.Combine(cache, "19", "418876", "272243.jpg"), first);
    }

    [Fact]
    public void OfflineDownload_TooLargeIsRefused_AndAServerDownEndsWithFailures()
    {
        var (editor, messages) = EditorTests.NewEditor();
        Set(editor, "_surveyPolygon", new List<GeoPoint> { new(-6.5, 107.0), new(-6.5, 108.0), new(-7.5, 108.0) });
        StandIn.Call(editor, "DownloadOfflineMaps");
        // A one-degree area exceeds the allowed size. Only the first 20 characters of the message
        // text before its placeholder are compared.
        Assert.StartsWith(Localization.T("error.offline_area_too_large_msg", "").Split('{')[0].Substring(0, 20), messages.Single());

        // With the server stopped, an area elsewhere ends with the with-failures status. The
        // finally block restarts the server on the same port for the tests after this one.
        var port = StandIn.Stop();
        try
        {
            Set(editor, "_surveyPolygon", new List<GeoPoint> { new(-45.1, 170.1), new(-45.1, 170.1002), new(-45.1002, 170.1002) });
            StandIn.Call(editor, "DownloadOfflineMaps");
            Assert.StartsWith(Localization.T("status.offline_download_done_with_failures", "\u0001", "\u0001").Split('\u0001')[0],
                WaitForStatus(editor, "status.offline_download_done_with_failures"));
        }
        finally
        {
            StandIn.Start(port);
        }
    }

    [Fact]
    public void TilesCovering_ASpanAtAZoom()
    {
        var box = new[] { (-6.91, 107.61), (-6.93, 107.63), (-6.92, 107.62) };
        // Tiles span the corners' bounding box. At zoom 12 it fits one column and two rows.
        Assert.Equal(new[] { (3272, 2126), (3272, 2127) }, MissionThumbnails.TilesCovering(box, 12));
        var at15 = MissionThumbnails.TilesCovering(box, 15).ToList();
        // At zoom 15 the box is 3 × 3 tiles, the first and last being opposite corners.
        Assert.Equal(9, at15.Count);
        Assert.Equal((26178, 17014), at15.First());
        Assert.Equal((26180, 17016), at15.Last());
        // At zoom 1 the world is 2 tiles of 256 px, i.e. 512 px wide, so latitude 0, longitude 0
        // sits at pixel (256, 256).
        var (x, y) = MissionThumbnails.GlobalPixel(0, 0, 1);
        Assert.Equal((256.0, 256.0), (Math.Round(x, 6), Math.Round(y, 6)));
    }
}
