/*
 * Checks resuming a mission from the last photo taken before a battery swap. Most checks go
 * through a MissionEditorControl opened on the demo route and read its private ResumePlan through
 * StandIn's reflection helpers. The route and plan are checked on screen, in a follow-up KMZ read
 * back by the program itself, and in a saved record opened again. The last test calls
 * ResumePlanner.Build directly with stop points before, between and after the route's waypoints.
 */
using BravoMex;

namespace BravoMex.Tests;

/// <summary>Resuming a mission after a battery swap, on the --console-demo route (4 waypoints).</summary>
public class ResumeTests
{
    /// <summary>
    /// Sample photos live in the source tree under tests/BravoMex.Tests/photos, not in the build
    /// output.
    /// </summary>
    private static string Photo(string name) => Path.Combine(StandIn.Root, "tests", "BravoMex.Tests", "photos", name + ".jpg");

    private static (MissionEditorControl, List<string>) EditorOnDemoRoute()
    {
        // Running the demo first makes sure mission.kmz exists next to the program before the
        // editor opens it.
        StandIn.RunProgram("--console-demo");
        var (editor, messages) = EditorTests.NewEditor();
        editor.OpenWpml(Path.Combine(AppContext.BaseDirectory, "mission.kmz"));
        return (editor, messages);
    }

    [Fact]
    public void LastPhotoHalfway_GivesAPlanNearTheMiddle_AndTheFollowUpStartsThere()
    {
        var (editor, messages) = EditorOnDemoRoute();
        // The photo without position data is among those passed; the plan must still come from
        // mid, as the status label shows below.
        editor.ResumeFromPhotos(new[] { Photo("early"), Photo("mid"), Photo("nogps") });
        var plan = (ResumePlan)StandIn.Call(editor, "ResumePlan")!;
        Assert.Equal(2, plan.StopIndex);
        Assert.InRange(plan.DoneFraction, 0.4, 0.7);
        Assert.Equal(Localization.T("status.resume_from_photo", "mid.jpg", 3), StandIn.Private<Label>(editor, "_statusLabel").Text);

        var kmz = Path.GetTempFileName() + ".kmz";
        // The follow-up route starts at the stop point (WP0) and then carries on along the
        // remaining waypoints, so 3 waypoints are left.
        editor.ExportFollowUp(kmz);
        var output = StandIn.RunProgram("--wpml-test", kmz);
        Assert.Contains("Waypoints: 3", output);
        Assert.Contains("WP0: -6.900", output);
        Assert.Contains("WP1: -6.903000, 107.620000  alt 40 m", output);
        Assert.Empty(messages);

        // A record built from this editor and opened in a new editor must bring back the same stop
        // index.
        var record = (MissionRecord)StandIn.Call(editor, "BuildRecord", "Resumed")!;
        var (reopened, _) = EditorTests.NewEditor(null, record);
        Assert.Equal(2, ((ResumePlan)StandIn.Call(reopened, "ResumePlan")!).StopIndex);

        // Clearing the area and opening the route again must drop the old plan.
        StandIn.Call(editor, "ClearArea");
        editor.OpenWpml(Path.Combine(AppContext.BaseDirectory, "mission.kmz"));
        Assert.Null(StandIn.Call(editor, "ResumePlan"));
    }

    [Fact]
    public void PhotosWithoutGps_APointAtTheEnd_AndNoRoute_EachShowItsMessage()
    {
        var (editor, messages) = EditorOnDemoRoute();
        // Each call below adds one message, in this order: a follow-up with no plan yet, a photo
        // with no position, then a follow-up after a plan that is already finished.
        editor.ExportFollowUp(Path.GetTempFileName());
        editor.ResumeFromPhotos(new[] { Photo("nogps") });
        editor.ResumeFromPhotos(new[] { Photo("end") });
        var endPlan = (ResumePlan)StandIn.Call(editor, "ResumePlan")!;
        Assert.True(endPlan.Finished, $"{endPlan.StopPoint.Latitude},{endPlan.StopPoint.Longitude} {endPlan.RemainingMeters} {endPlan.StopIndex}");
        editor.ExportFollowUp(Path.GetTempFileName());
        // A new editor with no route gives its own message when asked to resume.
        var (empty, emptyMessages) = EditorTests.NewEditor();
        empty.ResumeFromPhotos(new[] { Photo("mid") });
        Assert.Equal(new[] { "error.resume_no_point_msg", "error.resume_no_gps_msg", "error.resume_finished_msg" }.Select(k => Localization.T(k)), messages);
        Assert.Equal(Localization.T("editor.resume_no_route"), emptyMessages.Single());
    }

    [Fact]
    public void PlanGeometry_BeforeTheFirst_BetweenTwo_AfterTheLast()
    {
        var route = new MissionPlanner().CreateDefaultMission().Waypoints;
        var before = ResumePlanner.Build(route, new GeoPoint(-6.885, 107.607));
        // A point before the first waypoint gives stop index 0, nothing done, and all 4 waypoints
        // still ahead.
        Assert.Equal((0, 0.0, 4), (before.StopIndex, before.DoneFraction, before.Remaining.Count));

        var between = ResumePlanner.Build(route, new GeoPoint(-6.894, 107.612));
        Assert.Equal(1, between.StopIndex);
        Assert.Equal(4, between.Remaining.Count);
        Assert.Equal(2, between.DonePath.Count);
        // Build leaves the indexes of the route it was given unchanged.
        Assert.Equal(new[] { 1, 2, 3, 4 }, route.Select(w => w.Index));
        Assert.False(between.Finished);

        var after = ResumePlanner.Build(route, new GeoPoint(-6.92, 107.617));
        Assert.True(after.Finished);
        Assert.Equal(3, after.StopIndex);
        // A point past the last waypoint is Finished, with the stop at the last index and the done
        // fraction exactly 1.
        Assert.Equal(1, after.DoneFraction, 6);
    }
}
