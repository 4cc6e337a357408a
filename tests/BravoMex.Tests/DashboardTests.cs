/*
 * Drives DashboardForm for a user whose per-user stores are filled first. Private controls are
 * read by name through StandIn.Private, and private methods are called through StandIn.Call.
 * LocalUser gives each test a fresh random user id, so one test's mission and profile files never
 * show up in another. The sync tests stop and restart StandIn to go offline and back, then check
 * what MissionHistoryStore keeps pending. The update tests replace UpdateChecker.Show with a
 * recorder, so prompts are captured and answered without a dialog.
 */
using BravoMex;

namespace BravoMex.Tests;

/// <summary>The dashboard as Program opens it, its stores, mission sync and the update check.</summary>
public class DashboardTests
{
    /// <summary>
    /// A three-corner survey area at 80 m. Only the name and the drone vary, which are what the
    /// search matches on.
    /// </summary>
    private static MissionRecord Mission(string name, string drone) => new()
    {
        Name = name, DroneName = drone, AltitudeMeters = 80,
        SurveyPolygon = new() { new() { Lat = -6.9164, Lng = 107.618 }, new() { Lat = -6.9165, Lng = 107.6202 }, new() { Lat = -6.9186, Lng = 107.6203 } },
    };

    private static DashboardForm Open(SupabaseSession session)
    {
        // No message loop runs in these tests, so the WinForms synchronization context is kept
        // from being installed. Awaits inside the form would otherwise queue continuations to a
        // loop that never pumps.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        return new DashboardForm(session);
    }

    /// <summary>
    /// The grid holds MissionCard tiles, or an EmptyState when nothing is shown, so callers filter
    /// by type.
    /// </summary>
    private static List<Control> Tiles(DashboardForm form) => StandIn.Private<FlowLayoutPanel>(form, "_missionGrid").Controls.Cast<Control>().ToList();

    /// <summary>
    /// The random id isolates every per-user file. The email is fixed because nothing here reads
    /// it.
    /// </summary>
    private static SupabaseSession LocalUser() => new() { User = new SupabaseUser { Id = "dash-" + Guid.NewGuid().ToString("N"), Email = "a@b.c" } };

    [Fact]
    public void List_Stats_SearchByNameAndDrone_NoResults_AndEmpty()
    {
        var session = LocalUser();
        MissionHistoryStore.Upsert(session.User!.Id, Mission("Blok A", "DJI Air 3"));
        MissionHistoryStore.Upsert(session.User.Id, Mission("Kebun", "DJI Mavic 3 Pro"));
        using var form = Open(session);
        Assert.Equal(2, Tiles(form).OfType<MissionCard>().Count());
        // The first stat card shows the mission count, 2 here.
        Assert.Equal("2", StandIn.Private<List<StatCard>>(form, "_statCards")[0].Value);
        var search = StandIn.Private<TextBox>(form, "_searchBox");
        // Setting Text filters at once, case-insensitively and on the drone name too: "mavic"
        // leaves only the mission flown with the Mavic 3 Pro.
        search.Text = "mavic";
        Assert.Equal("Kebun", Tiles(form).OfType<MissionCard>().Single().AccessibleName);
        search.Text = "blok";
        Assert.Equal("Blok A", Tiles(form).OfType<MissionCard>().Single().AccessibleName);
        // A query with no matches shows the no-results state. A user with no missions at all gets
        // the separate empty state below. Both are told apart by the start of AccessibleName.
        search.Text = "zzz";
        Assert.StartsWith(Localization.T("dashboard.no_results_title"), Tiles(form).OfType<EmptyState>().Single().AccessibleName);
        using var fresh = Open(LocalUser());
        Assert.StartsWith(Localization.T("dashboard.empty_title"), Tiles(fresh).OfType<EmptyState>().Single().AccessibleName);
    }

    [Fact]
    public void CardMenu_DuplicateAddsACopy_RenameRefusesAnEmptyName()
    {
        var session = LocalUser();
        var original = Mission("Blok A", "DJI Air 3");
        MissionHistoryStore.Upsert(session.User!.Id, original);
        using var form = Open(session);
        // Duplicating keeps the original first and appends a copy named with a space and the
        // localized suffix.
        StandIn.Call(form, "DuplicateMission", original);
        Assert.Equal(new[] { "Blok A", "Blok A " + Localization.T("card.copy_suffix") }, MissionHistoryStore.LoadAll(session.User.Id).Select(m => m.Name));

        using var rename = new RenameMissionForm("Blok A");
        var box = rename.Controls.OfType<TextBox>().Single();
        var save = rename.Controls.OfType<PillButton>().First(b => b.Text == Localization.T("common.save"));
        // A whitespace-only name disables Save. A real name enables it and becomes NewName.
        box.Text = "  ";
        Assert.False(save.Enabled);
        box.Text = "Blok B";
        Assert.True(save.Enabled);
        Assert.Equal("Blok B", rename.NewName);
    }

    [Fact]
    public async Task Sync_BringsMissionsBack_AndADeleteMadeOfflineReachesTheServerLater()
    {
        var session = await StandIn.SignInAsync();
        var user = session.User!.Id;
        // Starts from an empty local list so missions left by earlier runs for the same signed-in
        // user cannot interfere.
        MissionHistoryStore.ReplaceAll(user, new List<MissionRecord>());
        var keep = Mission("Keep", "DJI Air 3");
        var drop = Mission("Drop", "DJI Air 3");
        MissionHistoryStore.Upsert(user, keep);
        MissionHistoryStore.Upsert(user, drop);
        // The first sync pushes both missions to the server.
        await MissionSync.SyncAsync(StandIn.Credentials, session);

        MissionHistoryStore.ReplaceAll(user, new List<MissionRecord>()); // a fresh machine
        // With the local list wiped, the sync pulls both missions back and reports a change.
        Assert.True((await MissionSync.SyncAsync(StandIn.Credentials, session)).Changed);
        Assert.Equal(new[] { "Drop", "Keep" }, MissionHistoryStore.LoadAll(user).Select(m => m.Name).OrderBy(n => n));

        // Stopping takes the server away. The port is kept so the restart comes back at the same
        // address.
        var port = StandIn.Stop();
        MissionHistoryStore.Delete(user, drop.Id);
        // The delete cannot reach the server, so the sync reports no change and a pending marker
        // for the mission remains.
        Assert.False((await MissionSync.SyncAsync(StandIn.Credentials, session)).Changed);
        Assert.True(MissionHistoryStore.LoadPending(user).ContainsKey(drop.Id));
        var elsewhere = Mission("Elsewhere", "DJI Air 3");
        // Every corner is moved 10 degrees of latitude, giving an area of its own. With the server
        // down no thumbnail comes back; after the restart one does.
        elsewhere.SurveyPolygon.ForEach(p => p.Lat += 10);
        Assert.Null(await MissionThumbnails.GetAsync(elsewhere, 600, 140));
        StandIn.Start(port);
        Assert.NotNull(await MissionThumbnails.GetAsync(elsewhere, 600, 140));
        // The sync now sends the delayed delete and clears the marker. A pull into an empty store
        // then returns only Keep, which shows the server dropped Drop.
        await MissionSync.SyncAsync(StandIn.Credentials, session);
        Assert.Empty(MissionHistoryStore.LoadPending(user));
        MissionHistoryStore.ReplaceAll(user, new List<MissionRecord>());
        await MissionSync.SyncAsync(StandIn.Credentials, session);
        Assert.Equal("Keep", MissionHistoryStore.LoadAll(user).Single().Name);
    }

    [Fact]
    public async Task Sync_UnconfirmedChangeStaysPending_AndAPendingEditIsNotOverwrittenByThePull()
    {
        // A session with a fixed token and an id no server knows, for use against a FakeServer.
        var session = new SupabaseSession { AccessToken = "a", AccessTokenExpiresUtc = DateTime.UtcNow.AddHours(1), User = new SupabaseUser { Id = "sync-" + Guid.NewGuid().ToString("N") } };
        var mine = Mission("Local edit", "DJI Air 3");
        MissionHistoryStore.Upsert(session.User.Id, mine);
        // The server list holds an older copy of the same mission id plus a mission only the
        // server has, each wrapped in a data field.
        var remote = System.Text.Json.JsonSerializer.Serialize(new[] { new { data = new MissionRecord { Id = mine.Id, Name = "Old server copy" } }, new { data = Mission("Other", "DJI Air 3") } });
        // GETs succeed and every write fails with 500, so no push is ever confirmed.
        using var server = new FakeServer(r => r.HttpMethod == "GET" ? (200, remote) : (500, "{\"message\":\"down\"}"));
        await MissionSync.SyncAsync(server.Credentials, session);
        // The unconfirmed push stays pending. The pull adds Other but keeps the local name for the
        // pending mission instead of the server's older copy.
        Assert.True(MissionHistoryStore.LoadPending(session.User.Id).ContainsKey(mine.Id));
        Assert.Equal(new[] { "Local edit", "Other" }, MissionHistoryStore.LoadAll(session.User.Id).Select(m => m.Name).OrderBy(n => n));

        var pendingFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorriMexMapper", "missions_" + session.User.Id + ".pending.json");
        var markers = File.ReadAllText(pendingFile);
        // With the pending-marker file corrupt, sync leaves it untouched and a local upsert throws
        // JsonException instead of overwriting the markers.
        File.WriteAllText(pendingFile, "{");
        await MissionSync.SyncAsync(server.Credentials, session);
        Assert.Throws<System.Text.Json.JsonException>(() => MissionHistoryStore.Upsert(session.User.Id, Mission("Another", "DJI Air 3")));
        Assert.Equal("{", File.ReadAllText(pendingFile));
        Assert.Contains("Local edit", MissionHistoryStore.LoadAll(session.User.Id).Select(m => m.Name));
        // The markers are put back so the next step starts from readable pending state.
        File.WriteAllText(pendingFile, markers);

        var unreadable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorriMexMapper", "missions_" + session.User.Id + ".json");
        // With the mission list unreadable, sync must send no DELETE and must leave the file
        // exactly as it was.
        File.WriteAllText(unreadable, "[{");
        await MissionSync.SyncAsync(server.Credentials, session);
        Assert.DoesNotContain(server.Requests, r => r.StartsWith("DELETE"));
        Assert.Equal("[{", File.ReadAllText(unreadable));
    }

    [Fact]
    public void Profile_FullNameIsTheGreeting()
    {
        var session = LocalUser();
        // Profile fields round-trip through the per-user store.
        UserProfileStore.Save(session.User!.Id, new UserProfile { FullName = "Rina Pratiwi", Phone = "0812" });
        Assert.Equal("0812", UserProfileStore.Load(session.User.Id).Phone);
        using var form = Open(session);
        var greeting = StandIn.Private<Panel>(form, "_greetingRow").Controls.OfType<Label>().Select(l => l.Text);
        // The greeting row shows the profile's full name through the dashboard.greeting template.
        Assert.Contains(Localization.T("dashboard.greeting", "Rina Pratiwi"), greeting);
    }

    [Fact]
    public void Language_RedrawsAndIsKept()
    {
        // The language is global, so the finally block restores it for the other tests.
        var before = Localization.Current;
        try
        {
            using var form = Open(LocalUser());
            _ = form.Handle; // SetLanguage redraws after the current event
            // Switches to whichever language is not current.
            StandIn.Call(form, "SetLanguage", before == AppLanguage.English ? AppLanguage.Indonesian : AppLanguage.English);
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorriMexMapper", "language.txt");
            // The choice is saved to language.txt as IND or EN.
            Assert.Equal(before == AppLanguage.English ? "IND" : "EN", File.ReadAllText(file));
            // RebuildUI is called directly because no loop runs the deferred redraw. Afterwards
            // the header shows the new language.
            StandIn.Call(form, "RebuildUI");
            Assert.Equal(Localization.T("dashboard.my_missions"), StandIn.Private<Panel>(form, "_missionsHeader").Controls.OfType<Label>().First().Text);
        }
        finally
        {
            Localization.Current = before;
        }
    }

    [Fact]
    public async Task LicenceChip_ShowsTrial_AndTheBannerSaysTheTrialIsUsed()
    {
        var session = await StandIn.SignInAsync();
        using var form = Open(session);
        // RefreshLicenseAsync is private, so its task is taken from the reflective call and
        // awaited. StandIn's user has used the trial, so the chip reads trial and the banner shows
        // the expired title.
        var refresh = (Task)StandIn.Call(form, "RefreshLicenseAsync")!;
        await refresh;
        Assert.Equal(Localization.T("dashboard.badge_trial"), StandIn.Private<Chip>(form, "_planChip").Text);
        Assert.Equal(Localization.T("dashboard.banner_expired_title"), StandIn.Private<Label>(form, "_bannerTitle").Text);
    }

    [Fact]
    public async Task PetaKeun3DRelease_ShowsTheBannerWithItsNotes()
    {
        // An unreachable server gives null rather than an exception.
        Assert.Null(await UpdateChecker.FetchPetaKeun3DAsync(new SupabaseCredentials { Url = "http://127.0.0.1:9", AnonKey = "k" }));
        // Publishes a release row on StandIn so the fetch below finds it.
        using (var http = new System.Net.Http.HttpClient())
            await http.PostAsync(StandIn.BaseUrl + "/rest/v1/releases", new System.Net.Http.StringContent(
                "[{\"app\":\"petakeun3d\",\"version\":\"2.1.0\",\"url\":\"https://example.invalid/pk3d.exe\",\"notes\":[\"Model 3D\"]}]"));
        var release = await UpdateChecker.FetchPetaKeun3DAsync(StandIn.Credentials);
        Assert.Equal("https://example.invalid/pk3d.exe", release!.Url);
        using var form = Open(LocalUser());
        // The release is written into the private field and the banner applied directly, skipping
        // the form's own fetch.
        typeof(DashboardForm).GetField("_pk3dRelease", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(form, release);
        StandIn.Call(form, "ApplyPetaKeun3DBanner");
        form.Show(); // a hidden form reports every child hidden
        Assert.True(StandIn.Private<Panel>(form, "_pk3dBanner").Visible);
        // The message ends with the release notes.
        Assert.EndsWith("Model 3D", StandIn.Private<Label>(form, "_pk3dMessage").Text);
        // With no petakeun3d handler registered the button offers the download. The handler test
        // further down covers the open case.
        Assert.Equal(Localization.T("dashboard.pk3d_download"), StandIn.Private<PillButton>(form, "_pk3dButton").Text);
    }

    [Fact]
    public async Task UpdateCheck_UpToDate_Failed_AndANewerReleaseIsOfferedAndHandedToTheBrowser_ARequiredOneClosesTheProgram()
    {
        var answers = new List<string>();
        var reply = DialogResult.No;
        // Each prompt's text is recorded and answered with whatever reply holds at that moment, so
        // the answer can be switched later in the test.
        UpdateChecker.Show = (form, text, buttons, icon) => { answers.Add(text); return reply; };
        var log = Path.GetTempFileName();
        // Any URL handed to the browser is written to this log, which shows whether an installer
        // was opened.
        Environment.SetEnvironmentVariable("NORRIMEX_BROWSER_LOG", log);
        _ = StandIn.BaseUrl; // the browser stand-in on PATH
        WindowsFormsSynchronizationContext.AutoInstall = false;
        using var form = new Form();
        string rows = "[]";
        // The handler reads rows when each request arrives, so reassigning rows changes the next
        // answer.
        using var server = new FakeServer(r => (200, rows));

        // No newer release gives the up-to-date text with the current version 1.0.0. An
        // unreachable server gives the check-failed text.
        await UpdateChecker.CheckManuallyAsync(form, server.Credentials);
        await UpdateChecker.CheckManuallyAsync(form, new SupabaseCredentials { Url = "http://127.0.0.1:9", AnonKey = "k" });
        Assert.Equal(new[] { Localization.T("update.up_to_date", "1.0.0"), Localization.T("update.check_failed") }, answers);

        // A required release 1.3.0, newer than 1.0.0, with one note.
        rows = "[{\"app\":\"norrimex-mapper\",\"version\":\"1.3.0\",\"url\":\"https://example.invalid/setup-1.3.0.exe\",\"notes\":[\"Lebih cepat\"],\"required\":true}]";
        // Shown so that closing it can be seen through IsDisposed.
        form.Show();
        await UpdateChecker.CheckAndPromptAsync(form, server.Credentials);
        Assert.True(form.IsDisposed, "a required update answered No leaves the program running");
        // The prompt lists the new and current versions and the notes as bullets, ends with the
        // required notice, and nothing goes to the browser.
        Assert.StartsWith(Localization.T("update.message", "1.3.0", "1.0.0", Localization.T("update.whats_new") + "\n• Lebih cepat\n\n"), answers[2]);
        Assert.EndsWith(Localization.T("update.required"), answers[2]);
        Assert.Equal("", File.ReadAllText(log));

        reply = DialogResult.Yes;
        // Accepting hands the installer URL to the browser. The log is polled for up to five
        // seconds (50 × 100 ms) because the opening is not awaited here.
        await UpdateChecker.CheckAndPromptAsync(form, server.Credentials);
        for (int i = 0; i < 50 && File.ReadAllText(log) == ""; i++) Thread.Sleep(100);
        Assert.Equal("https://example.invalid/setup-1.3.0.exe", File.ReadAllText(log).Trim());
    }

    [Fact]
    public void PetaKeun3DHandlerRegistered_OffersToOpenIt()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "applications");
        Directory.CreateDirectory(dir);
        var broken = Path.Combine(dir, "petakeun3d-broken.desktop");
        // A dangling symlink in the user's applications folder must be skipped by the scan rather
        // than break it.
        System.Diagnostics.Process.Start("ln", $"-sf /nonexistent-petakeun3d \"{broken}\"")!.WaitForExit();
        Directory.CreateDirectory("/usr/local/share/applications");   // scanned after the user's folder
        var desktop = Path.Combine("/usr/local/share/applications", "petakeun3d-test.desktop");
        // A desktop entry that declares the petakeun3d URL scheme is enough for DesktopInstalled
        // to report true.
        File.WriteAllText(desktop, "[Desktop Entry]\nType=Application\nExec=petakeun3d %u\nMimeType=x-scheme-handler/petakeun3d;\n");
        try
        {
            Assert.True(PetaKeun3DLink.DesktopInstalled());
            using var form = Open(LocalUser());
            Assert.Equal(Localization.T("dashboard.pk3d_open"), StandIn.Private<PillButton>(form, "_pk3dButton").Text);
        }
        finally
        {
            // Both files are removed even when an assertion fails, after which no handler is
            // found.
            File.Delete(desktop);
            File.Delete(broken);
        }
        Assert.False(PetaKeun3DLink.DesktopInstalled());
    }

    /// <summary>
    /// Versions compare numerically after an optional leading v. "1.0" is not newer than 1.0.0, and
    /// text that is not a version is never newer.
    /// </summary>
    [Theory]
    [InlineData("1.2.0", true)]
    [InlineData("v1.0.1", true)]
    [InlineData("1.0.0", false)]
    [InlineData("1.0", false)]
    [InlineData("0.9.9", false)]
    [InlineData("latest", false)]
    public void UpdateVersionComparison(string candidate, bool newer) => Assert.Equal(newer, UpdateChecker.IsNewer(candidate, new Version(1, 0, 0)));
}
