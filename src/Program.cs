using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BravoMex;

internal class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Only args[0] selects a mode, and the first match wins. Every hook returns before visual
        // styles, the global error handlers and the runtime install are set up. Modes that test
        // args.Length > 1 fall through to a normal app launch when their output path is missing.
        if (args.Length > 0 && args[0] == "--console-demo")
        {
            RunConsoleDemo();
            return;
        }

        if (args.Length > 0 && args[0] == "--grid-test")
        {
            RunGridTest();
            return;
        }

        if (args.Length > 0 && args[0] == "--wpml-test")
        {
            RunWpmlTest(args.Length > 1 ? args[1] : null);
            return;
        }

        if (args.Length > 0 && args[0] == "--higgsfield-test")
        {
            // Best-effort dev/verification hook - a real end-to-end run with actual credentials is
            // expected to be done in a separate, manually supervised pass.
            RunHiggsfieldTest(args.Length > 1 ? args[1] : "simple flat vector app icon of a drone").GetAwaiter().GetResult();
            return;
        }

        if (args.Length > 0 && args[0] == "--supabase-test")
        {
            // Opens a real system browser for the Google OAuth round trip - a manual, supervised
            // verification step.
            RunSupabaseTest().GetAwaiter().GetResult();
            return;
        }

        if (args.Length > 0 && args[0] == "--mission-seed-test")
        {
            RunMissionSeedTest(args.Length > 1 ? args[1] : null);
            return;
        }

        if (args.Length > 0 && args[0] == "--license-test")
        {
            RunLicenseTest().GetAwaiter().GetResult();
            return;
        }

        if (args.Length > 0 && args[0] == "--checkout-test")
        {
            RunCheckoutTest().GetAwaiter().GetResult();
            return;
        }

        if (args.Length > 0 && args[0] == "--editor-preview")
        {
            RunEditorPreview();
            return;
        }

        if (args.Length > 1 && args[0] == "--editor-snapshot")
        {
            // Drives the WebView to a specific editor step and saves a screenshot - a
            // visual-verification tool, not a shipped feature. An optional fourth arg
            // ("takeoff") also places a takeoff point before the mission is generated.
            int step = args.Length > 2 && int.TryParse(args[2], out var s) ? s : 3;
            // step is 3 when the third argument is missing or not an integer.
            RunEditorSnapshot(args[1], step, withTakeoff: args.Length > 3 && args[3] == "takeoff");
            return;
        }

        if (args.Length > 1 && args[0] == "--duplicate-selftest")
        {
            // Headless check of the "duplicate mission" round trip entirely on disk (no UI or
            // network) - the new record must appear in history as its own entry with the
            // original left unchanged (ethics: never silently modify an existing mission).
            RunDuplicateSelfTest(args[1]);
            return;
        }

        if (args.Length > 1 && args[0] == "--session-selftest")
        {
            // Headless check of the encrypted session store + restore path against the
            // real Supabase project - the saved session file is backed up and restored.
            RunSessionSelfTest(args[1]);
            return;
        }

        if (args.Length > 1 && args[0] == "--dashboard-snapshot")
        {
            // Renders the team dashboard (Riwayat view with sample missions) to a PNG for
            // visual verification. An optional third arg ("roundtrip") also opens the editor
            // and returns via its back button before the capture.
            RunDashboardSnapshot(args[1], args.Length > 2 && args[2] == "roundtrip");
            return;
        }

        if (args.Length > 0 && args[0] == "--test-offline-download")
        {
            // Dev/verification hook: drives the offline-download path end-to-end and reports
            // how many tiles actually landed in the cache.
            RunOfflineDownloadTest();
            return;
        }

        // Both calls must come before the first window is created, or WinForms throws.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Must be set before any control is created. CatchException sends UI-thread exceptions to
        // ThreadException below instead of ending the message loop.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (s, e) => ShowUnhandledError(e.Exception);
        // Covers exceptions on non-UI threads. ExceptionObject need not be an Exception, so the
        // cast can yield null, which ShowUnhandledError reports as an unknown error.
        AppDomain.CurrentDomain.UnhandledException += (s, e) => ShowUnhandledError(e.ExceptionObject as Exception);

        // The map editor embeds WebView2 (Chromium) directly - if its runtime isn't present at
        // all the whole app is useless, so install it silently before anything else shows.
        EnsureWebView2Runtime();

        // Startup network I/O stays on worker threads so the window shell can paint first.
        SupabaseSession? session = Task.Run(() => SupabaseAuthClient.TryRestoreSessionAsync(SupabaseCredentials.Load())).GetAwaiter().GetResult();

        // The splash form may have installed a WinForms synchronization context on this thread, so
        // the restore call above goes through Task.Run; blocking directly on an async call that
        // resumes on that context could deadlock. A restored session skips the gate on the first
        // pass; a null one always shows it.
        while (true)
        {
            if (session is null)
            {
                using var gate = new AuthGateForm();
                // Closing or cancelling the gate ends Main and so quits the app.
                if (gate.ShowDialog() != DialogResult.OK) return;
                session = gate.Session;
            }

            // Disposed at the end of each loop pass, so a sign-out followed by a new sign-in
            // always gets a fresh dashboard.
            using var dashboardForm = new DashboardForm(session);
            Application.Run(dashboardForm);

            // Sign-out re-opens the auth gate; any other exit (X button) quits the app.
            if (!dashboardForm.SignOutRequested) break;
            // A null session forces the auth gate on the next pass.
            session = null;
        }
    }

    /// <summary>
    /// Silently installs the WebView2 Runtime on first launch if it is missing - the map editor
    /// cannot exist without it, so this must complete (or clearly fail) before the main window
    /// is shown.
    /// </summary>
    private static void EnsureWebView2Runtime()
    {
        if (WebView2RuntimeInstaller.IsInstalled()) return;

        // A small standalone splash so the user sees something happening during the (one-time)
        // download instead of the app silently hanging before the login window appears.
        using var splash = new Form
        {
            Text = "NORRIMEX MAPPER",
            Width = 440,
            Height = 130,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            ControlBox = false,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = true
        };

        var label = new Label
        {
            Text = "Menyiapkan komponen peta (sekali saja saat pertama kali dijalankan)...\nMembutuhkan koneksi internet sebentar.",
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Padding = new Padding(16)
        };
        splash.Controls.Add(label);
        // No message loop runs yet, so Refresh forces the splash to paint before the blocking work
        // starts.
        splash.Show();
        splash.Refresh();

        // Run on a background thread while the splash keeps pumping messages, so a slow
        // download/install stays visibly alive instead of looking hung.
        try
        {
            var installTask = Task.Run(() => WebView2RuntimeInstaller.InstallSilently());
            // DoEvents keeps the splash repainting while the install runs; the 50 ms sleep stops
            // the loop from spinning a core.
            while (!installTask.IsCompleted)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            // GetAwaiter().GetResult() rethrows the original exception rather than an
            // AggregateException, so ex.Message below is the installer's own message.
            installTask.GetAwaiter().GetResult(); // rethrow any background failure
        }
        catch (Exception ex)
        {
            // A failed install only warns; startup still continues to the session restore and the
            // dashboard.
            MessageBox.Show(
                "Gagal memasang komponen peta (WebView2 Runtime) secara otomatis:\n\n" + ex.Message +
                "\n\nPastikan komputer ini terhubung ke internet lalu jalankan ulang aplikasi. " +
                "Atau install manual dari: https://go.microsoft.com/fwlink/p/?LinkId=2124703",
                "NORRIMEX MAPPER", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // Runs on both success and failure, so the splash never outlives this method.
            splash.Close();
        }
    }

    /// <summary>
    /// Can be reached from any thread. A failing message box is swallowed so the error handler
    /// itself never throws.
    /// </summary>
    private static void ShowUnhandledError(Exception? ex)
    {
        try
        {
            MessageBox.Show(
                $"Terjadi kesalahan tak terduga:\n\n{ex?.Message ?? "(unknown error)"}\n\nAplikasi akan tetap berjalan, tapi coba simpan pekerjaan Anda dan restart aplikasi jika ada yang terlihat tidak beres.",
                "NORRIMEX MAPPER - Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Dev/verification hook for the grid generator, in the same spirit as --console-demo: builds a
    /// small fixed survey polygon and prints the resulting stats/waypoints so the geometry can be
    /// checked by eye independently of the wizard UI.
    /// </summary>
    private static void RunGridTest()
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        // The corners are 0.00072° apart in both axes. At this latitude that is about 80 m by 80
        // m, so the printed area should be close to 0.64 ha.
        var polygon = new GeoPoint[]
        {
            new(-6.91674, 107.66154),
            new(-6.91674, 107.66226),
            new(-6.91746, 107.66226),
            new(-6.91746, 107.66154)
        };

        var options = new GridMissionOptions
        {
            AltitudeMeters = 80,
            FrontOverlapPercent = 75,
            SideOverlapPercent = 65,
            SpeedMetersPerSecond = 8,
            PathType = WaypointPathType.Full,
            Camera = DroneCatalog.MavicClassic3
        };

        var result = GridMissionPlanner.Generate(polygon, options);

        // Invariant culture keeps '.' as the decimal separator whatever the machine locale is.
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        Console.WriteLine("Grid mission test");
        Console.WriteLine("------------------------------------");
        Console.WriteLine(string.Format(culture, "GSD: {0:F2} cm/px", result.GsdCmPerPixel));
        Console.WriteLine(string.Format(culture, "Area: {0:F2} ha", result.AreaHectares));
        Console.WriteLine(string.Format(culture, "Points: {0}", result.Waypoints.Count));
        Console.WriteLine(string.Format(culture, "Distance: {0:F1} m", result.DistanceMeters));
        // The colon must be escaped in a custom TimeSpan format. mm is the minutes component
        // (0-59), not total minutes.
        Console.WriteLine(string.Format(culture, "Duration: {0:mm\\:ss}", result.EstimatedDuration));
        Console.WriteLine(string.Format(culture, "Batteries: {0}x", result.BatteryCount));
        Console.WriteLine();

        foreach (var wp in result.Waypoints.Take(5))
        {
            Console.WriteLine(string.Format(culture, "  {0:F6}, {1:F6}", wp.Latitude, wp.Longitude));
        }

        // For example, 23 waypoints print five lines plus "... (18 more)".
        if (result.Waypoints.Count > 5) Console.WriteLine(string.Format(culture, "  ... ({0} more)", result.Waypoints.Count - 5));
    }

    /// <summary>
    /// Dev/verification hook: imports a .kmz/.wpml.kmz file and prints the resulting waypoints -
    /// proves the WPML importer round-trips against DJI's own format, not just the shape this app
    /// invented for itself.
    /// </summary>
    private static void RunWpmlTest(string? path)
    {
        // Setting the encoding can throw IOException when there is no usable console; the hook
        // should still run in that case.
        try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch (IOException) { }
        if (string.IsNullOrWhiteSpace(path))
        {
            Console.WriteLine("Usage: --wpml-test <path-to-kmz>");
            return;
        }

        try
        {
            var config = WpmlImporter.ImportMission(path);
            Console.WriteLine($"Waypoints: {config.Waypoints.Count}");
            Console.WriteLine($"Speed: {config.Speed}, Altitude (first wp): {config.Altitude}");
            foreach (var wp in config.Waypoints.Take(5)) Console.WriteLine($"  {wp}");
            if (config.Waypoints.Count > 5) Console.WriteLine($"  ... ({config.Waypoints.Count - 5} more)");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"FAILED: {ex.Message}");
        }
    }

    /// <summary>
    /// Dev/verification hook - a real generation against Higgsfield's API needs actual
    /// credentials (higgsfield.local.json), so it is meant for a manually supervised pass.
    /// </summary>
    private static async Task RunHiggsfieldTest(string prompt)
    {
        try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch (IOException) { }

        var credentials = HiggsfieldCredentials.Load();
        if (!credentials.IsConfigured)
        {
            Console.WriteLine("FAILED: higgsfield.local.json belum diisi (apiKeyId/apiKeySecret kosong).");
            return;
        }

        Console.WriteLine($"Prompt: {prompt}");
        Console.WriteLine("Submitting to Higgsfield...");
        try
        {
            // Only HiggsfieldGenerationException is reported here; any other exception propagates
            // out of the hook.
            var url = await HiggsfieldClient.GenerateImageAsync(credentials, prompt);
            Console.WriteLine("SUCCESS");
            Console.WriteLine($"Image URL: {url}");
        }
        catch (HiggsfieldGenerationException ex)
        {
            Console.WriteLine($"FAILED: {ex.Message}");
        }
    }

    /// <summary>
    /// Dev/verification hook: runs the real Google OAuth round trip against the real Supabase
    /// project - this needs a real browser sign-in step by design.
    /// </summary>
    private static async Task RunSupabaseTest()
    {
        try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch (IOException) { }

        var credentials = SupabaseCredentials.Load();
        if (!credentials.IsConfigured)
        {
            Console.WriteLine("FAILED: supabase.local.json belum diisi (url/anonKey kosong).");
            return;
        }

        Console.WriteLine("Opening browser for Google sign-in...");
        try
        {
            var session = await SupabaseAuthClient.SignInWithGoogleAsync(credentials);
            Console.WriteLine("SUCCESS");
            Console.WriteLine($"User: {session.User?.Email} ({session.User?.Id})");
            // Prints at most 20 characters so the full token never reaches the console. Math.Min
            // covers tokens shorter than 20; a null token prints only "...".
            Console.WriteLine($"Access token (first 20 chars): {session.AccessToken?[..Math.Min(20, session.AccessToken.Length)]}...");
        }
        catch (SupabaseAuthException ex)
        {
            Console.WriteLine($"FAILED: {ex.Message}");
        }
    }

    /// <summary>
    /// Dev/verification hook: writes one mission record straight into local history for a given
    /// Supabase user id, mirroring what the real post-generation upload will produce.
    /// </summary>
    private static void RunMissionSeedTest(string? userId)
    {
        try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch (IOException) { }
        if (string.IsNullOrWhiteSpace(userId))
        {
            Console.WriteLine("Usage: --mission-seed-test <supabase-user-id>");
            return;
        }

        var record = new MissionRecord
        {
            Name = "Antapani Test",
            MissionType = "Grid",
            DroneName = DroneCatalog.Air3.Name,
            AltitudeMeters = 80,
            FrontOverlapPercent = 75,
            SideOverlapPercent = 65,
            SpeedMetersPerSecond = 8,
            PathType = "Full",
            Crosshatch = false,
            SurveyPolygon = new List<GeoPointDto>
            {
                new() { Lat = -6.91674, Lng = 107.66154 },
                new() { Lat = -6.91674, Lng = 107.66226 },
                new() { Lat = -6.91746, Lng = 107.66226 },
                new() { Lat = -6.91746, Lng = 107.66154 }
            }
        };

        MissionHistoryStore.Upsert(userId, record);
        Console.WriteLine($"Seeded mission '{record.Name}' (id={record.Id}) for user {userId}");

        var all = MissionHistoryStore.LoadAll(userId);
        Console.WriteLine($"Total missions for user: {all.Count}");
    }

    /// <summary>
    /// Dev/verification hook for the license/trial flow - exercises the same real RPCs the app
    /// relies on (ensure_license_row, consume_trial_mission) against the real Supabase project,
    /// mirroring --supabase-test since this needs a real sign-in step.
    /// </summary>
    private static async Task RunLicenseTest()
    {
        try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch (IOException) { }

        var credentials = SupabaseCredentials.Load();
        if (!credentials.IsConfigured)
        {
            Console.WriteLine("FAILED: supabase.local.json belum diisi.");
            return;
        }

        Console.WriteLine("Signing in...");
        SupabaseSession session;
        try
        {
            session = await SupabaseAuthClient.SignInWithGoogleAsync(credentials);
            Console.WriteLine($"Signed in as {session.User?.Email}");
        }
        catch (SupabaseAuthException ex)
        {
            Console.WriteLine($"Sign-in FAILED: {ex.Message}");
            return;
        }

        try
        {
            Console.WriteLine("\ncalling ensure_license_row...");
            var status = await LicenseClient.EnsureLicenseAsync(credentials, session);
            Console.WriteLine($"  is_pro={status.IsPro} trial_missions_used={status.TrialMissionsUsed} trial_available={status.TrialAvailable}");

            Console.WriteLine("\ncalling consume_trial_mission (1st time)...");
            status = await LicenseClient.ConsumeTrialMissionAsync(credentials, session);
            Console.WriteLine($"  is_pro={status.IsPro} trial_missions_used={status.TrialMissionsUsed} trial_available={status.TrialAvailable}");

            // For a non-PRO account the second consume is expected to throw. The inner catch
            // reports that as the expected outcome, not as a failure.
            Console.WriteLine("\ncalling consume_trial_mission (2nd time, should fail if not PRO)...");
            try
            {
                status = await LicenseClient.ConsumeTrialMissionAsync(credentials, session);
                Console.WriteLine($"  is_pro={status.IsPro} trial_missions_used={status.TrialMissionsUsed} trial_available={status.TrialAvailable}");
            }
            catch (TrialExhaustedException)
            {
                Console.WriteLine("  TrialExhaustedException thrown (expected once trial is used up).");
            }
        }
        catch (TrialExhaustedException)
        {
            Console.WriteLine("  TrialExhaustedException thrown (expected once trial is used up).");
        }
        catch (LicenseException ex)
        {
            Console.WriteLine($"FAILED: {ex.Message}");
        }
    }

    /// <summary>
    /// Dev/verification hook for the redirect payment flow - returns the real Midtrans
    /// redirect URL for a signed-in user. Paying through it (or not) is a separate, optional step.
    /// </summary>
    private static async Task RunCheckoutTest()
    {
        try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch (IOException) { }

        var credentials = SupabaseCredentials.Load();
        if (!credentials.IsConfigured)
        {
            Console.WriteLine("FAILED: supabase.local.json belum diisi.");
            return;
        }

        Console.WriteLine("Signing in...");
        SupabaseSession session;
        try
        {
            session = await SupabaseAuthClient.SignInWithGoogleAsync(credentials);
            Console.WriteLine($"Signed in as {session.User?.Email}");
        }
        catch (SupabaseAuthException ex)
        {
            Console.WriteLine($"Sign-in FAILED: {ex.Message}");
            return;
        }

        try
        {
            Console.WriteLine("\nCalling create-midtrans-transaction...");
            // This only creates the checkout and returns its URL; nothing is paid and the license
            // is left as it was.
            var redirectUrl = await LicenseClient.CreateUpgradeCheckoutAsync(credentials, session);
            Console.WriteLine("SUCCESS");
            Console.WriteLine($"Redirect URL: {redirectUrl}");
        }
        catch (LicenseException ex)
        {
            Console.WriteLine($"FAILED: {ex.Message}");
        }
    }

    /// <summary>
    /// Renders the full-screen mission editor on its own (no dashboard/sign-in/history) so the
    /// UI can be reviewed visually without a Supabase session.
    /// </summary>
    private static void RunEditorPreview()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        using var form = new Form { Text = "Editor Preview", Width = 1440, Height = 940, StartPosition = FormStartPosition.CenterScreen };
        var editor = new MissionEditorControl(null, null) { Dock = DockStyle.Fill };
        form.Controls.Add(editor);
        Application.Run(form);
    }

    /// <summary>
    /// Editor preview plus a scripted driver: waits for the map to load, injects a fixed survey
    /// polygon (no mouse synthesizing inside WebView2), generates the mission, jumps to the
    /// requested step, then captures the form region to a PNG and exits. Visual-verification
    /// tool only - the timings are generous rather than adaptive.
    /// </summary>
    private static void RunEditorSnapshot(string outputPath, int step, bool withTakeoff = false)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // CopyFromScreen grabs whatever pixels are on screen, so the form is maximized and TopMost
        // to keep other windows out of the capture.
        using var form = new Form { Text = "Editor Snapshot", WindowState = FormWindowState.Maximized, TopMost = true };
        var editor = new MissionEditorControl(null, null) { Dock = DockStyle.Fill };
        form.Controls.Add(editor);

        // Awaits in a Shown handler resume on the UI thread, which the reflection calls into the
        // control and the WebView need.
        form.Shown += async (_, _) =>
        {
            await Task.Delay(4000); // let the Leaflet map finish loading
            // These hooks reach private members by name through reflection, so renaming
            // _surveyPolygon, PostToMap, UpdateTakeoffCard, GenerateMission or GoToStep compiles
            // fine but fails here at runtime with a NullReferenceException from the null-forgiving
            // lookups.
            var field = typeof(MissionEditorControl).GetField("_surveyPolygon",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            var polygon = new List<GeoPoint>
            {
                new(-6.9164, 107.6180), new(-6.9165, 107.6202),
                new(-6.9186, 107.6203), new(-6.9185, 107.6179)
            };
            // Setting the field only changes the C# state; the map learns about the polygon
            // separately through the loadPolygon message below.
            field.SetValue(editor, polygon);

            var postMethod = typeof(MissionEditorControl).GetMethod("PostToMap",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            if (withTakeoff)
            {
                var takeoffField = typeof(MissionEditorControl).GetField("_takeoffPoint",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
                takeoffField.SetValue(editor, new GeoPoint(-6.9189, 107.6177));
                postMethod.Invoke(editor, new object[] { new { type = "setTakeoff", lat = -6.9189, lng = 107.6177 } });
                var updateTakeoff = typeof(MissionEditorControl).GetMethod("UpdateTakeoffCard",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
                updateTakeoff.Invoke(editor, null);
            }

            // The anonymous object is serialized by PostToMap, so the property names type, points,
            // lat and lng must match what the map page expects.
            postMethod.Invoke(editor, new object[]
            {
                new { type = "loadPolygon", points = polygon.Select(p => new { lat = p.Latitude, lng = p.Longitude }) }
            });

            var generateMethod = typeof(MissionEditorControl).GetMethod("GenerateMission",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            generateMethod.Invoke(editor, null);
            var goToStep = typeof(MissionEditorControl).GetMethod("GoToStep",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            goToStep.Invoke(editor, new object[] { step });

            await Task.Delay(withTakeoff ? 9000 : 4000);
            var bounds = form.Bounds;
            using (var bmp = new System.Drawing.Bitmap(bounds.Width, bounds.Height))
            {
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.CopyFromScreen(bounds.Location, System.Drawing.Point.Empty, bounds.Size);
                }
                bmp.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
            }

            Application.Exit();
        };

        Application.Run(form);
    }

    /// <summary>
    /// Drives the "duplicate mission" flow headless against a scratch user id: upserts a source
    /// record, duplicates it, then asserts the history now holds two entries with the original
    /// untouched and the copy carrying a fresh id, today's date, an "(salinan)" name, and
    /// identical content everywhere else.
    /// </summary>
    private static void RunDuplicateSelfTest(string outputPath)
    {
        // A fixed scratch user id, so the test records sit under their own history entry.
        const string userId = "duplicate-selftest";
        var lines = new List<string>();

        var source = new MissionRecord
        {
            Name = "Survey Uji",
            DroneName = "DJI Air 3",
            AltitudeMeters = 85,
            CreatedAt = new DateTime(2026, 9, 1),
            SurveyPolygon = new List<GeoPointDto> { new() { Lat = -6.91, Lng = 107.61 }, new() { Lat = -6.92, Lng = 107.62 }, new() { Lat = -6.93, Lng = 107.61 } },
            Takeoff = new GeoPointDto { Lat = -6.915, Lng = 107.615 }
        };
        MissionHistoryStore.Upsert(userId, source);

        var copy = MissionHistoryStore.Duplicate(userId, source, "(salinan)");
        var all = MissionHistoryStore.LoadAll(userId);

        // Normalize away the fields that are SUPPOSED to differ before comparing contents.
        string Shape(MissionRecord m)
        {
            // The JSON round trip makes a deep copy, so blanking Id, Name and CreatedAt below
            // never alters the records being compared.
            var copyOfShape = System.Text.Json.JsonSerializer.Deserialize<MissionRecord>(
                System.Text.Json.JsonSerializer.Serialize(m))!;
            copyOfShape.Id = "";
            copyOfShape.Name = "";
            copyOfShape.CreatedAt = default;
            return System.Text.Json.JsonSerializer.Serialize(copyOfShape);
        }

        lines.Add($"count={all.Count} (expect 2)");
        lines.Add($"newId={copy.Id != source.Id}");
        lines.Add($"name={copy.Name}");
        // Compares the date part only, so a run that crosses midnight reports false.
        lines.Add($"createdToday={copy.CreatedAt.Date == DateTime.Today}");
        lines.Add($"sameContent={Shape(copy) == Shape(source)}");
        // Single throws if the source id appears zero times or more than once.
        lines.Add($"sourceUnchanged={all.Single(m => m.Id == source.Id).Name == "Survey Uji"}");

        // Deletes every record of the scratch user, including leftovers from earlier runs, so the
        // next run starts from an empty history.
        foreach (var m in all) MissionHistoryStore.Delete(userId, m.Id);

        File.WriteAllLines(outputPath, lines);
    }

    /// <summary>
    /// Round-trips the session store: plaintext never touches disk, a valid session restores,
    /// a rejected refresh token is discarded (file removed), and nothing-saved restores null.
    /// The user's real session file is backed up and put back afterwards.
    /// </summary>
    private static void RunSessionSelfTest(string outputPath)
    {
        var log = new System.Text.StringBuilder();
        void Check(string name, bool ok) => log.AppendLine((ok ? "PASS " : "FAIL ") + name);

        // This path must match where SessionStore writes. The backup is taken before Clear wipes
        // it, and null means no file existed.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorriMexMapper", "session.dat");
        var existingBackup = File.Exists(path) ? File.ReadAllBytes(path) : null;

        try
        {
            SessionStore.Clear();
            Check("no saved session -> Load() is null", SessionStore.Load() == null);

            SessionStore.Save(new SupabaseSession { RefreshToken = "fake-refresh-token", User = new SupabaseUser { Id = "u-1", Email = "a@b.c" } });
            var rawBytes = File.ReadAllBytes(path);
            // Passes only if the token text cannot be found when the raw bytes are decoded as
            // UTF-8.
            Check("file is encrypted (token not in plain text)", !System.Text.Encoding.UTF8.GetString(rawBytes).Contains("fake-refresh-token"));

            var loaded = SessionStore.Load();
            Check("round trip keeps refresh token", loaded?.RefreshToken == "fake-refresh-token");
            Check("round trip keeps user", loaded?.User?.Id == "u-1" && loaded.User.Email == "a@b.c");
            // The session was saved without an access token, and loading must not produce one
            // either.
            Check("loaded session has no access token", loaded?.AccessToken == null);

            // Stored refresh token is fake -> Supabase rejects it -> restore must return null + wipe.
            var restored = Task.Run(() => SupabaseAuthClient.TryRestoreSessionAsync(SupabaseCredentials.Load())).GetAwaiter().GetResult();
            Check("rejected refresh token -> restore returns null", restored == null);
            Check("rejected refresh token -> saved file removed", !File.Exists(path));

            // Must stay after the rejected-refresh check, which deleted the file, so this
            // exercises the nothing-saved path. Task.Run keeps the async restore off any captured
            // context while this thread blocks on it.
            var empty = Task.Run(() => SupabaseAuthClient.TryRestoreSessionAsync(SupabaseCredentials.Load())).GetAwaiter().GetResult();
            Check("nothing saved -> restore returns null", empty == null);
        }
        catch (Exception ex)
        {
            log.AppendLine("FAIL exception: " + ex);
        }
        finally
        {
            // Puts back the user's original bytes, or clears the store if there were none.
            if (existingBackup != null) File.WriteAllBytes(path, existingBackup);
            else SessionStore.Clear();
        }

        File.WriteAllText(outputPath, log.ToString());
    }

    /// <summary>
    /// Renders the team shell to a PNG: the Riwayat view (default), optionally after a round
    /// trip through the editor - UI verification tool only. Sample missions are written under a
    /// scratch user id (the preview session's) and removed afterwards.
    /// </summary>
    private static void RunDashboardSnapshot(string outputPath, bool roundTrip)
    {
        // Turns a flat lat/lng array into polygon points.
        List<GeoPointDto> Poly(double[] latLng)
        {
            // Reads lat,lng pairs. Integer division drops a trailing unpaired value, so 8 numbers
            // give 4 points and 9 numbers also give 4.
            return Enumerable.Range(0, latLng.Length / 2)
                .Select(i => new GeoPointDto { Lat = latLng[i * 2], Lng = latLng[i * 2 + 1] })
                .ToList();
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        const string previewUserId = "snapshot-preview";

        // Each sample carries its own survey polygon so the history thumbnails look like real,
        // differently-shaped surveys.
        MissionRecord[] samples =
        {
            new MissionRecord { Name = "Survey Antapani - Blok A", DroneName = "DJI Air 3", AltitudeMeters = 80, CreatedAt = DateTime.Now,
                SurveyPolygon = Poly(new[] { -6.9164, 107.6180, -6.9165, 107.6202, -6.9186, 107.6203, -6.9185, 107.6179 }) },
            new MissionRecord { Name = "Kebun Ciwidey", DroneName = "DJI Mavic 3 Pro", AltitudeMeters = 110, CreatedAt = DateTime.Now.AddDays(-2),
                SurveyPolygon = Poly(new[] { -7.1000, 107.4400, -7.0985, 107.4440, -7.1010, 107.4475, -7.1040, 107.4450, -7.1035, 107.4405 }) },
            new MissionRecord { Name = "Jalan Soreang", DroneName = "DJI Mini 4 Pro", AltitudeMeters = 90, CreatedAt = DateTime.Now.AddDays(-9),
                SurveyPolygon = Poly(new[] { -7.0300, 107.5200, -7.0280, 107.5300, -7.0290, 107.5305, -7.0310, 107.5205 }) },
            // An imported mission (no survey polygon): the preview falls back to its waypoints.
            new MissionRecord { Name = "Import DJI", DroneName = "DJI Air 3S", MissionType = "Wpml", CreatedAt = DateTime.Now.AddDays(-30),
                Waypoints = new List<WaypointDto>
                {
                    new() { Latitude = -6.9000, Longitude = 107.6000, Altitude = 70 }, new() { Latitude = -6.9000, Longitude = 107.6030 },
                    new() { Latitude = -6.9008, Longitude = 107.6030 }, new() { Latitude = -6.9008, Longitude = 107.6000 },
                    new() { Latitude = -6.9016, Longitude = 107.6000 }, new() { Latitude = -6.9016, Longitude = 107.6030 }
                } }
        };
        // Written before the dashboard is created so its first history query finds them.
        foreach (var s in samples) MissionHistoryStore.Upsert(previewUserId, s);

        var session = new SupabaseSession { User = new SupabaseUser { Id = previewUserId, Email = "preview@norrimex.local" } };
        using var form = new DashboardForm(session) { WindowState = FormWindowState.Maximized, TopMost = true };
        form.Shown += async (_, _) =>
        {
            await Task.Delay(3000); // hero animation + first history query

            if (roundTrip)
            {
                var bf = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
                typeof(DashboardForm).GetMethod("ShowEditor", bf)!.Invoke(form, new object?[] { null });
                await Task.Delay(3000); // editor painted, Leaflet loaded
                var editor = (MissionEditorControl)typeof(DashboardForm).GetField("_activeEditor", bf)!.GetValue(form)!;
                // Return via the real back button to verify the round trip.
                ((Delegate)typeof(MissionEditorControl).GetField("BackRequested", bf)!.GetValue(editor)!).DynamicInvoke();
                await Task.Delay(2000);
            }

            var bounds = form.Bounds;
            using (var bmp = new System.Drawing.Bitmap(bounds.Width, bounds.Height))
            {
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.CopyFromScreen(bounds.Location, System.Drawing.Point.Empty, bounds.Size);
                }
                bmp.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);

                // The samples are removed only after the capture has been saved.
                foreach (var s in samples) MissionHistoryStore.Delete(previewUserId, s.Id);
                Application.Exit();
            }
        };
        Application.Run(form);
    }

    /// <summary>
    /// Dev/verification hook: opens the map editor standalone (no Supabase, no history write),
    /// loads a fixed polygon, triggers the offline download and reports how many tiles landed on
    /// disk. Always wipes the cache dir first so the count reflects this run only, not whatever
    /// a previous real download left behind.
    /// </summary>
    private static void RunOfflineDownloadTest()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Must be the folder the tile download writes to. It is wiped first so the count covers
        // this run only.
        var cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorriMexMapper", "tilecache");
        if (Directory.Exists(cacheDir)) Directory.Delete(cacheDir, true);

        using var form = new Form { Text = "Offline Download Test", Width = 1440, Height = 900, StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(0, 0) };
        var editor = new MissionEditorControl(null, null) { Dock = DockStyle.Fill };
        form.Controls.Add(editor);

        form.Shown += async (_, _) =>
        {
            Console.WriteLine("Waiting for map to load...");
            await Task.Delay(4000); // let Leaflet boot + first tiles render

            // Inject a fixed polygon so the prefetch is deterministic (not mouse-drawn).
            var field = typeof(MissionEditorControl).GetField("_surveyPolygon", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            var points = new List<GeoPoint> { new GeoPoint(-6.9172, 107.6187), new GeoPoint(-6.9172, 107.6195), new GeoPoint(-6.9178, 107.6195), new GeoPoint(-6.9178, 107.6187) };
            field.SetValue(editor, points);
            Console.WriteLine("Set _surveyPolygon to a 4-point test polygon.");

            // Re-send it to JS so the map's drawing state matches the injected polygon.
            var postMethod = typeof(MissionEditorControl).GetMethod("PostToMap", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            postMethod.Invoke(editor, new object[] { new { type = "loadPolygon", points = points.Select(p => new { lat = p.Latitude, lng = p.Longitude }) } });
            Console.WriteLine("Sent loadPolygon to JS. Waiting for it to settle...");
            await Task.Delay(2000);

            var downloadMethod = typeof(MissionEditorControl).GetMethod("DownloadOfflineMaps", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            downloadMethod.Invoke(editor, null);
            Console.WriteLine("Called DownloadOfflineMaps(). Waiting up to 30s for tiles to land...");

            // Starting at -1 means the first poll always prints, even with zero tiles. After that
            // only changes are printed, over 30 one-second polls.
            int lastCount = -1;
            for (int i = 0; i < 30; i++)
            {
                await Task.Delay(1000);
                int count = Directory.Exists(cacheDir) ? Directory.GetFiles(cacheDir, "*.jpg", SearchOption.AllDirectories).Length : 0;
                if (count != lastCount)
                {
                    Console.WriteLine($"  t={i + 1}s: {count} tile file(s) cached");
                    lastCount = count;
                }
            }

            var statusLabel = (typeof(MissionEditorControl).GetField("_statusLabel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(editor)) as System.Windows.Forms.Label;
            Console.WriteLine("Final status label text: " + statusLabel?.Text);
            Console.WriteLine("Final cache dir: " + cacheDir);

            // Build the virtual-host URL for one real cached file so it can be probed through
            // the page below.
            string? sampleUrl = null;
            if (Directory.Exists(cacheDir))
            {
                foreach (var f in Directory.GetFiles(cacheDir, "*.jpg", SearchOption.AllDirectories).Take(5))
                    Console.WriteLine("  sample file: " + f + " (" + new FileInfo(f).Length + " bytes)");

                var firstFile = Directory.GetFiles(cacheDir, "*.jpg", SearchOption.AllDirectories).FirstOrDefault();
                if (firstFile != null)
                {
                    // Path relative to the cache root: the +1 skips the separator, and backslashes
                    // become URL slashes, e.g. "a\b.jpg" becomes "a/b.jpg".
                    var rel = firstFile.Substring(cacheDir.Length + 1).Replace('\\', '/');
                    sampleUrl = "https://tilecache.dalriria.local/" + rel;
                }
            }

            if (sampleUrl != null)
            {
                var webView = typeof(MissionEditorControl).GetField("_webView", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(editor) as Microsoft.Web.WebView2.WinForms.WebView2;
                // Load a throwaway image through JS and report what the page got - the same
                // request path Leaflet uses for its tile URLs.
                var testScript = @"(function() {
                        const img = document.createElement('img');
                        img.onload = () => post({ type: 'testImgResult', result: 'LOADED ' + img.naturalWidth + 'x' + img.naturalHeight });
                        img.onerror = () => post({ type: 'testImgResult', result: 'FAILED_TO_LOAD' });
                        img.src = '" + sampleUrl + @"';
                    })()";
                // The script returns at once, and the image result arrives later as a posted
                // message, hence the delay below.
                await webView!.CoreWebView2.ExecuteScriptAsync(testScript);
                Console.WriteLine("Kicked off image-load test for: " + sampleUrl + " (check debug log for testImgResult)");
                await Task.Delay(2000);
            }

            Application.Exit();
        };

        Application.Run(form);
    }

    private static void RunConsoleDemo()
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        Console.WriteLine("NorriMex Mapper");
        Console.WriteLine("DJI Flight Mission Planner");
        Console.WriteLine("------------------------------------");

        var planner = new MissionPlanner();
        var config = planner.CreateDefaultMission();

        try
        {
            planner.Validate(config);

            Console.WriteLine(planner.BuildMissionSummary(config));

            var outputPath = Path.Combine(AppContext.BaseDirectory, "mission.kmz");
            WpmlExporter.Export(config, outputPath, null);

            Console.WriteLine();
            Console.WriteLine($"WPML mission exported to: {outputPath}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Mission validation failed: {ex.Message}");
        }

        Console.WriteLine();
        // ReadKey throws when input is redirected, so scripted runs skip the prompt.
        if (!Console.IsInputRedirected)
        {
            Console.WriteLine("Press any key to exit...");
            Console.ReadKey();
        }
    }
}
