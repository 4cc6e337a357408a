/*
 * A WinForms control that hosts a web map in WebView2 and walks the user through four side-panel
 * steps to plan a survey mission, then checks, exports or saves it. The steps store their settings
 * in fields, and each change calls Regenerate, which re-plans through GridMissionPlanner once the
 * polygon has three corners, then redraws the route, refreshes the HUD and starts an elevation
 * fetch. The map talks back through web messages that OnMapMessage handles, and the control talks
 * to it only through PostToMap. A generated result or an imported WPML mission is the active
 * route, and BuildMissionConfig turns whichever is present into the MissionConfig used by the HUD,
 * the checklist, resume planning, export and saving. GoToStep rebuilds the side panel from the
 * fields whenever the step or a setting that changes its layout changes.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BravoMex;

/// <summary>
/// The full-window map editor: a Leaflet map (WebView2) with a tool rail, a four-step side panel
/// (area, drone &amp; camera, flight pattern, review &amp; export) and a HUD of the generated mission.
/// </summary>
public class MissionEditorControl : UserControl
{
    /// <summary>
    /// Raised by the top bar's dashboard button; the hosting form decides what to show instead.
    /// </summary>
    public event Action? BackRequested;

    /// <summary>
    /// Virtual host mapped in InitializeAsync to the Map folder beside the executable, so the page
    /// loads over https from local files.
    /// </summary>
    private const string MapHost = "app.dalriria.local";
    /// <summary>
    /// Mapped to TileCacheDir, so files written by DownloadOfflineMaps can be fetched by the page
    /// under this host name.
    /// </summary>
    private const string TileCacheHost = "tilecache.dalriria.local";
    /// <summary>
    /// Altitude limit in metres: above it the pattern step shows a warning label, the review check
    /// turns red and export asks Yes/No before writing.
    /// </summary>
    private const double LegalHeightMeters = 120;
    /// <summary>
    /// Offline download spans zoom 13 to 19 inclusive, seven levels, and refuses once the tile
    /// total over all levels passes 3000.
    /// </summary>
    private const int OfflineMinZoom = 13, OfflineMaxZoom = 19, OfflineTileCap = 3000;
    /// <summary>
    /// Ground check thresholds: clearance under 20 m is flagged and asks for confirmation on
    /// export, a rise of at most 5 m counts as flat, and a first waypoint 500 m or more from
    /// takeoff is flagged.
    /// </summary>
    private const double MinGroundClearanceMeters = 20, FlatGroundMeters = 5, FarTakeoffMeters = 500;

    /// <summary>
    /// Null when no user is signed in; the licence check then never runs and saving is refused.
    /// </summary>
    private readonly SupabaseSession? _session;
    /// <summary>
    /// Loaded once per control; IsConfigured decides whether InitializeAsync asks for a licence at
    /// all.
    /// </summary>
    private readonly SupabaseCredentials _credentials = SupabaseCredentials.Load();
    /// <summary>
    /// The saved record being edited, or null until a save succeeds; it picks the title state,
    /// decides whether saving spends a trial, and supplies the Id and CreatedAt that a resave
    /// keeps.
    /// </summary>
    private MissionRecord? _mission;
    /// <summary>
    /// Null until a licence check succeeds; ProAllowed treats null as not PRO.
    /// </summary>
    private LicenseStatus? _license;

    // What the steps set.
    private List<GeoPoint> _surveyPolygon = new();
    /// <summary>
    /// Optional; it is passed to the planner, needed for elevation fetches and ground checks, and
    /// required for export with terrain following.
    /// </summary>
    private GeoPoint? _takeoffPoint;
    /// <summary>
    /// Default drone; Open replaces it only when the saved drone name is found in the catalogue.
    /// </summary>
    private DroneCameraSpec _drone = DroneCatalog.Air3;
    /// <summary>
    /// Index into _drone.SensorModes; it is reset to 0 when another drone is picked and clamped
    /// again in BuildOptions.
    /// </summary>
    private int _sensorMode;
    /// <summary>
    /// These defaults equal the standard preset, so that card starts selected in step 3.
    /// </summary>
    private double _altitude = 80, _speed = 8, _frontOverlap = 75, _sideOverlap = 65;
    /// <summary>
    /// Cast to int as the path segment's index and back, so the enum order has to match the
    /// segments Full then turn-only.
    /// </summary>
    private WaypointPathType _pathType = WaypointPathType.Full;
    /// <summary>
    /// Only used in 2D mode; BuildOptions turns it off for any 3D mode.
    /// </summary>
    private bool _crosshatch;
    /// <summary>
    /// Cast to int as the survey mode segment index, so its order has to match the segments 2D, 3D
    /// area and 3D orbit.
    /// </summary>
    private Survey3DMode _survey3D = Survey3DMode.None;
    /// <summary>
    /// The oblique pitch is stored negative, for example -60 for the 60° segment; object height and
    /// orbit distance only matter in orbit mode.
    /// </summary>
    private double _obliquePitch = Survey3DOptions.DefaultObliquePitch, _objectHeight = 30, _orbitDistance = 20;
    private bool _includeNadir = true;
    /// <summary>
    /// Either 2 or 3, set from the rings segment as index plus 2.
    /// </summary>
    private int _orbitRings = 3;
    /// <summary>
    /// The gimbal pitch goes only into MissionConfig.GimbalPitch, so changing it does not re-plan.
    /// </summary>
    private double _flightAngle, _gimbalPitch = -90;
    /// <summary>
    /// Indices into SignalLostOptions and FinishOptions, turned into WPML actions by
    /// BuildExportOptions.
    /// </summary>
    private int _signalLost, _finishAction;
    /// <summary>
    /// Never re-plans the route; when elevations are loaded BuildMissionConfig lifts each waypoint
    /// by its ground height above takeoff.
    /// </summary>
    private bool _terrainFollowing;

    // What the editor made or opened.
    private GridMissionResult? _result;
    /// <summary>
    /// The imported WPML route; it is dropped when an area is drawn or imported or a mission is
    /// generated, and BuildMissionConfig prefers _result whenever both are set.
    /// </summary>
    private MissionConfig? _wpmlMission;
    /// <summary>
    /// Always kept in 1..4 by GoToStep.
    /// </summary>
    private int _step = 1;

    // Ground elevation of the takeoff point and of every waypoint of _result (metres above sea level).
    private enum Elevation { None, Loading, Loaded, Failed }
    /// <summary>
    /// Only Loaded makes _takeoffGround and _ground usable; GenerateMission resets it to None so
    /// old heights are never applied to a new route.
    /// </summary>
    private Elevation _elevation;
    private double _takeoffGround;
    /// <summary>
    /// One ground height per waypoint of _result, in the same order, so BuildMissionConfig and
    /// GroundCheck can index it with the waypoint index.
    /// </summary>
    private double[] _ground = [];
    /// <summary>
    /// Message of the last failed lookup, shown in the checklist and in the export block message.
    /// </summary>
    private string _elevationError = "";
    /// <summary>
    /// Incremented by every FetchElevations call; a lookup that ends after a newer one started sees
    /// a different number and throws its answer away.
    /// </summary>
    private int _elevationRequest;
    /// <summary>
    /// Marked last photographed point for resuming after a battery swap; ResumePlan needs it and a
    /// route.
    /// </summary>
    private GeoPoint? _resumePoint;

    /// <summary>
    /// The map browser fills the centre panel above the HUD.
    /// </summary>
    private readonly WebView2 _webView = new() { Dock = DockStyle.Fill };
    private readonly Label _statusLabel = new() { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Label _nameLabel = new() { AutoSize = true };
    private readonly Label _stateLabel = new() { AutoSize = true };
    private readonly StepperControl _stepper;
    private readonly Label _stepOf = new() { AutoSize = true }, _title = new() { AutoSize = true, UseMnemonic = false }, _desc = new() { AutoSize = false, UseMnemonic = false };
    private readonly FlowLayoutPanel _content = new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
    private readonly FlowLayoutPanel _footer = new() { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, WrapContents = false };
    /// <summary>
    /// Label per HUD key, filled by BuildHud and written by UpdateHud.
    /// </summary>
    private readonly Dictionary<string, Label> _hud = new();

    /// <summary>Message boxes go through here (a test may answer them).</summary>
    internal Func<string, string, MessageBoxButtons, DialogResult> ShowMessage;

    /// <summary>
    /// The order is the meaning: BuildExportOptions maps index 0 to go back, 1 to hover, 2 to land,
    /// and 3 keeps go back as the lost action but sets the exit mode to continue.
    /// </summary>
    private static readonly string[] SignalLostOptions = { "sidebar.action_rth", "sidebar.action_hover", "sidebar.action_land", "sidebar.action_continue" };
    /// <summary>
    /// BuildExportOptions maps index 0 to go home, 1 to no action, 2 to auto land and 3 to the
    /// first waypoint.
    /// </summary>
    private static readonly string[] FinishOptions = { "sidebar.action_rth", "sidebar.action_hover", "sidebar.action_land", "sidebar.action_return_start" };
    /// <summary>
    /// Each preset sets four values; its card shows as selected only when all four equal the
    /// current settings exactly.
    /// </summary>
    private static readonly (string Key, double Altitude, double Speed, double Front, double Side)[] Presets =
    {
        ("editor.preset_fast", 100, 12, 70, 60), ("editor.preset_standard", 80, 8, 75, 65), ("editor.preset_detail", 60, 5, 85, 75),
    };

    /// <summary>
    /// A null mission starts an empty editor; a given one is restored by Open before the first step
    /// is built.
    /// </summary>
    public MissionEditorControl(SupabaseSession? session, MissionRecord? mission)
    {
        _session = session;
        // Default dialog: OK-only messages get a warning icon and the two-button questions a
        // question icon.
        ShowMessage = (text, title, buttons) => MessageBox.Show(FindForm(), text, title, buttons, buttons == MessageBoxButtons.OK ? MessageBoxIcon.Warning : MessageBoxIcon.Question);
        BackColor = Theme.Bg;
        Font = Theme.Body(9.5f);
        _stepper = new StepperControl(Enumerable.Range(1, 4).Select(i => Localization.T("editor.step_label_" + i)).ToArray());
        // Clicking a stepper dot jumps straight to that step; GoToStep clamps it.
        _stepper.StepClicked += GoToStep;

        var center = new Panel { Dock = DockStyle.Fill };
        center.Controls.Add(_webView);
        // The HUD docks at the bottom of the centre panel, and the web view fills what is left
        // above it.
        center.Controls.Add(BuildHud());
        // The fill panel is added first, so it is docked last and takes the space left by the top
        // bar, rail and side panel added after it.
        Controls.Add(center);
        Controls.Add(BuildSidePanel());
        Controls.Add(BuildRail());
        Controls.Add(BuildTopBar());

        // Open runs before the map exists, so its polygon and route are sent later when the page
        // reports ready.
        if (mission != null) Open(mission);
        UpdateTitle();
        GoToStep(1);
        // Not awaited, so the constructor returns at once; the map and licence become available
        // later.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        try
        {
            // Creates the browser core; until this completes, CoreWebView2 is null and PostToMap
            // drops messages.
            await _webView.EnsureCoreWebView2Async();
            var web = _webView.CoreWebView2!;
            web.SetVirtualHostNameToFolderMapping(MapHost, Path.Combine(AppContext.BaseDirectory, "Map"), CoreWebView2HostResourceAccessKind.Allow);
            // The folder must exist before it can be mapped as a virtual host.
            Directory.CreateDirectory(TileCacheDir);
            web.SetVirtualHostNameToFolderMapping(TileCacheHost, TileCacheDir, CoreWebView2HostResourceAccessKind.Allow);
            // Every page message arrives as JSON text and is dispatched by its type field in
            // OnMapMessage.
            web.WebMessageReceived += (s, e) => OnMapMessage(e.WebMessageAsJson);
            // The tile URL template is passed to the page escaped as a query parameter.
            web.Navigate($"https://{MapHost}/map.html?tiles=" + Uri.EscapeDataString(MissionThumbnails.TileUrl));
        }
        catch (Exception ex)
        {
            // A browser failure only shows in the status line; the licence check below still runs.
            SetStatus(ex.Message);
        }
        // Without a signed-in user or configured credentials the licence stays null, so PRO
        // features show the PRO message.
        if (_session != null && _credentials.IsConfigured)
        {
            // A failed licence check leaves the licence null rather than stopping the editor.
            try { _license = await LicenseClient.EnsureLicenseAsync(_credentials, _session); }
            catch (LicenseException) { _license = null; }
        }
    }

    /// <summary>
    /// Tiles are stored here as zoom/x/y.jpg by DownloadOfflineMaps.
    /// </summary>
    private static string TileCacheDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorriMexMapper", "tilecache");

    // ---------------------------------------------------------------- layout

    private Control BuildTopBar()
    {
        var bar = new Panel { Dock = DockStyle.Top, Height = Theme.S(64), BackColor = Theme.Surface };
        var back = new PillButton { Text = Localization.T("editor.dashboard"), Style = PillStyle.Ghost, IconName = "back", Radius = 10, Bounds = new Rectangle(Theme.S(16), Theme.S(13), Theme.S(140), Theme.S(38)) };
        back.Click += (s, e) => BackRequested?.Invoke();
        _nameLabel.Font = Theme.BodySemibold(11f);
        _nameLabel.ForeColor = Theme.Navy;
        _nameLabel.Location = new Point(Theme.S(172), Theme.S(12));
        _stateLabel.Font = Theme.Body(8.5f);
        _stateLabel.ForeColor = Theme.Muted;
        _stateLabel.Location = new Point(Theme.S(172), Theme.S(36));
        bar.Controls.AddRange(new Control[] { back, _nameLabel, _stateLabel, _stepper });
        // The stepper is moved on every resize to keep it right-aligned in the bar.
        bar.Resize += (s, e) => _stepper.Location = new Point(bar.Width - _stepper.Width - Theme.S(16), Theme.S(10));
        return bar;
    }

    private Control BuildRail()
    {
        var rail = new FlowLayoutPanel { Dock = DockStyle.Left, Width = Theme.S(72), BackColor = Theme.Navy, FlowDirection = FlowDirection.TopDown, Padding = new Padding(Theme.S(6), Theme.S(10), 0, 0) };
        // Local helper: one rail button per key, icon and action, stacked top-down in call order.
        void Add(string key, string icon, Action action)
        {
            var button = new RailButton { Text = Localization.T(key), IconName = icon };
            button.Click += (s, e) => action();
            rail.Controls.Add(button);
        }
        Add("editor.rail_draw", "draw", StartDrawing);
        Add("editor.rail_kml", "kml", PickKml);
        Add("editor.rail_wpml", "wpml", PickWpml);
        Add("editor.rail_clear", "trash", ClearArea);
        // These three rail buttons only ask the map; a picked takeoff comes back as a takeoff
        // message.
        Add("editor.rail_takeoff", "takeoff", () => PostToMap(new { type = "pickTakeoff" }));
        Add("editor.rail_layers", "layers", () => PostToMap(new { type = "layers" }));
        Add("editor.rail_locate", "locate", () => PostToMap(new { type = "locate" }));
        Add("editor.rail_offline", "download", DownloadOfflineMaps);
        return rail;
    }

    private Control BuildSidePanel()
    {
        // Fixed-width panel on the right holding the step header, content and footer.
        var side = new Panel { Dock = DockStyle.Right, Width = Theme.S(420), BackColor = Theme.Surface, Padding = new Padding(Theme.S(24), Theme.S(20), Theme.S(16), Theme.S(12)) };
        var header = new Panel { Dock = DockStyle.Top, Height = Theme.S(118), BackColor = Theme.Surface };
        _stepOf.Font = Theme.Mono(8.5f); _stepOf.ForeColor = Theme.TealText; _stepOf.Location = new Point(0, 0);
        _title.Font = Theme.DisplayBold(16f); _title.ForeColor = Theme.Navy; _title.Location = new Point(0, Theme.S(20));
        _desc.Font = Theme.Body(9.25f); _desc.ForeColor = Theme.Muted; _desc.Bounds = new Rectangle(0, Theme.S(56), Theme.S(370), Theme.S(56));
        header.Controls.AddRange(new Control[] { _stepOf, _title, _desc });
        _content.Dock = DockStyle.Fill;
        _content.BackColor = Theme.Surface;
        _footer.Height = Theme.S(56);
        _footer.BackColor = Theme.Surface;
        // Content is added before footer and header, so those two dock first and the content fills
        // the space between them.
        side.Controls.Add(_content);
        side.Controls.Add(_footer);
        side.Controls.Add(header);
        return side;
    }

    private Control BuildHud()
    {
        var hud = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(84), BackColor = Theme.Navy, Padding = new Padding(Theme.S(16), Theme.S(6), Theme.S(16), 0) };
        var row = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Theme.S(50), BackColor = Theme.Navy, WrapContents = false };
        // Each key is both the caption's localisation key and the dictionary key UpdateHud writes
        // to.
        foreach (var key in new[] { "hud.gsd", "hud.points", "hud.duration", "hud.area", "hud.battery", "hud.altitude" })
        {
            var cell = new Panel { Width = Theme.S(120), Height = Theme.S(46), BackColor = Theme.Navy };
            cell.Controls.Add(new Label { Text = Localization.T(key), AutoSize = true, Font = Theme.Mono(8f), ForeColor = Theme.NavyMuted, Location = new Point(0, 0) });
            // The dash is the empty value, used again by UpdateHud when there is no route.
            var value = new Label { Text = "—", AutoSize = true, Font = Theme.BodySemibold(11f), ForeColor = Theme.Bg, Location = new Point(0, Theme.S(18)) };
            cell.Controls.Add(value);
            _hud[key] = value;
            row.Controls.Add(cell);
        }
        _statusLabel.Font = Theme.Body(8.75f);
        _statusLabel.ForeColor = Theme.NavyMuted;
        hud.Controls.Add(_statusLabel);
        hud.Controls.Add(row);
        return hud;
    }

    private void UpdateTitle()
    {
        // An unsaved editor shows the localised new-mission name and the unsaved state.
        _nameLabel.Text = _mission?.Name ?? Localization.T("editor.new_mission");
        _stateLabel.Text = Localization.T(_mission != null ? "editor.saved" : "editor.unsaved");
    }

    private void SetStatus(string text) => _statusLabel.Text = text;

    private void PostToMap(object message)
    {
        // Before the browser core exists the null-conditional call drops the message; the ready
        // handler replays the state that matters.
        _webView.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message));
    }

    private void OnMapMessage(string json)
    {
        // The document is disposed at the end of the method, so every value is copied out before
        // then.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        switch (root.GetProperty("type").GetString())
        {
            // The page has loaded: send again the polygon, takeoff, route and resume path, since
            // anything posted earlier may have been dropped.
            case "ready":
                if (_surveyPolygon.Count > 0) PostToMap(new { type = "loadPolygon", points = _surveyPolygon.Select(p => new { lat = p.Latitude, lng = p.Longitude }) });
                if (_takeoffPoint is GeoPoint t) PostToMap(new { type = "setTakeoff", lat = t.Latitude, lng = t.Longitude });
                DrawRoute();
                DrawResumePoint();
                break;
            // A drawn polygon replaces the area and drops any opened WPML mission; Regenerate
            // plans only when it has at least three corners.
            case "polygon":
                _surveyPolygon = root.GetProperty("points").EnumerateArray().Select(p => new GeoPoint(p.GetProperty("lat").GetDouble(), p.GetProperty("lng").GetDouble())).ToList();
                _wpmlMission = null;
                SetStatus(Localization.T("status.area_drawn", _surveyPolygon.Count));
                Regenerate();
                break;
            // The takeoff point changes planning and elevation lookup, so the mission is generated
            // again.
            case "takeoff":
                _takeoffPoint = new GeoPoint(root.GetProperty("lat").GetDouble(), root.GetProperty("lng").GetDouble());
                SetStatus(Localization.T("status.takeoff_set"));
                // Only has an effect while step 1 is on screen, where the takeoff card exists.
                UpdateTakeoffCard();
                Regenerate();
                break;
            // A point picked on the map marks the resume point and switches to step 4.
            case "resumePoint":
                SetResumePoint(new GeoPoint(root.GetProperty("lat").GetDouble(), root.GetProperty("lng").GetDouble()));
                break;
            case "locateError":
                ShowMessage(Localization.T("error.location_unavailable_msg", root.GetProperty("message").GetString() ?? ""), Localization.T("error.location_unavailable_title"), MessageBoxButtons.OK);
                break;
            // Any other message type is only written to the debug output.
            default:
                Debug.WriteLine("map: " + json);
                break;
        }
    }

    // ---------------------------------------------------------------- steps

    private void GoToStep(int step)
    {
        // Clamps to 1..4; for example a request for step 5 shows step 4.
        _step = Math.Max(1, Math.Min(4, step));
        _stepper.Current = _step;
        _stepOf.Text = Localization.T("editor.step_of", _step);
        _title.Text = Localization.T("editor.title_" + _step);
        _desc.Text = Localization.T("editor.desc_" + _step);
        // Layout is suspended so the rebuilt step is laid out once at ResumeLayout.
        _content.SuspendLayout();
        // Old controls are disposed rather than only removed; the list copy is needed because
        // disposing a child takes it out of the collection being walked.
        foreach (var old in _content.Controls.Cast<Control>().ToList()) old.Dispose();
        _content.Controls.Clear();
        switch (_step)
        {
            case 1: BuildAreaStep(); break;
            case 2: BuildDroneStep(); break;
            case 3: BuildPatternStep(); break;
            default: BuildReviewStep(); break;
        }
        _content.ResumeLayout(true);

        foreach (var old in _footer.Controls.Cast<Control>().ToList()) old.Dispose();
        _footer.Controls.Clear();
        // The footer flows right to left, so the first button added sits rightmost: Next, or Save
        // then Export, with Back added last on the left.
        if (_step < 4) AddFooterButton("editor.next", PillStyle.Navy, () => GoToStep(_step + 1));
        else
        {
            // Saving runs without being awaited; its own messages report failures.
            AddFooterButton("sidebar.btn_save_dashboard", PillStyle.Navy, () => _ = SaveToDashboardAsync());
            AddFooterButton("editor.export", PillStyle.Coral, () => ExportKmz());
        }
        if (_step > 1) AddFooterButton("editor.back", PillStyle.Ghost, () => GoToStep(_step - 1));
    }

    private void AddFooterButton(string key, PillStyle style, Action action)
    {
        var button = new PillButton { Text = Localization.T(key), Style = style, Radius = 10, Height = Theme.S(40), Font = Theme.BodySemibold(9f) };
        // Width follows the localised text plus padding, so long translations are not clipped.
        button.Width = TextRenderer.MeasureText(button.Text, button.Font).Width + Theme.S(16);
        button.Click += (s, e) => action();
        _footer.Controls.Add(button);
    }

    private int ContentWidth => Theme.S(340);

    private void AddToContent(Control control, int height)
    {
        // Every content row gets the same fixed width and a bottom gap.
        control.Size = new Size(ContentWidth, height);
        control.Margin = new Padding(0, 0, 0, Theme.S(10));
        _content.Controls.Add(control);
    }

    private void AddCaption(string text)
    {
        _content.Controls.Add(new Label { Text = text, AutoSize = true, Font = Theme.Mono(8.5f), ForeColor = Theme.Muted, Margin = new Padding(0, Theme.S(6), 0, Theme.S(4)) });
    }

    private void AddNote(string text)
    {
        // Fixed two-line height; longer notes are clipped.
        _content.Controls.Add(new Label { Text = text, AutoSize = false, Size = new Size(ContentWidth, Theme.S(52)), Font = Theme.Body(8.75f), ForeColor = Theme.Muted });
    }

    private CardButton AddCard(CardVariant variant, string icon, string title, string subtitle, bool selected, Action click, int height)
    {
        var card = new CardButton { Variant = variant, IconName = icon, Title = title, Subtitle = subtitle, Selected = selected };
        card.Click += (s, e) => click();
        // The card is returned so callers can name or adjust it.
        AddToContent(card, height);
        return card;
    }

    private SegmentControl AddSegment((string, string)[] items, int selected, Action<int> changed)
    {
        var segment = new SegmentControl();
        // The initial selection is set without raising the event, so building a step never
        // re-plans.
        segment.SetItems(items, selected, raiseEvent: false);
        segment.SelectedIndexChanged += (s, e) => changed(segment.SelectedIndex);
        // Rows whose items have subtitles are made taller to fit the second line.
        AddToContent(segment, Theme.S(items.Any(i => !string.IsNullOrEmpty(i.Item2)) ? 56 : 44));
        return segment;
    }

    private void AddNumber(string key, double min, double max, double value, string unit, Action<double> changed)
    {
        var row = new Panel { BackColor = Theme.Surface };
        var label = Localization.T(key);
        // The unit is appended only when the label lacks it: a label "Altitude" with unit "m"
        // becomes "Altitude (m)", while "Altitude (m)" stays as it is.
        row.Controls.Add(new Label { Text = label.Contains("(" + unit) ? label : label + " (" + unit + ")", AutoSize = true, Location = new Point(0, Theme.S(6)), ForeColor = Theme.Navy });
        // The start value is clamped because NumericUpDown rejects values outside
        // Minimum..Maximum; with no decimal places only whole numbers can be entered.
        var box = new NumericUpDown { Minimum = (decimal)min, Maximum = (decimal)max, Value = (decimal)Math.Max(min, Math.Min(max, value)), DecimalPlaces = 0, Width = Theme.S(100), Location = new Point(ContentWidth - Theme.S(104), Theme.S(2)) };
        // The handler is attached after Value is set, so building the row does not fire it.
        box.ValueChanged += (s, e) => changed((double)box.Value);
        row.Controls.Add(box);
        AddToContent(row, Theme.S(32));
    }

    private CheckBox AddToggle(string key, string subKey, bool value, Func<bool, bool> changed)
    {
        var box = new CheckBox { Text = Localization.T(key) + " · " + Localization.T(subKey), Checked = value, ForeColor = Theme.Navy };
        // The callback returns false to refuse; flipping the box back raises the event again with
        // the old value, which the callbacks accept, so a refused PRO toggle ends unchecked.
        box.CheckedChanged += (s, e) => { if (!changed(box.Checked)) box.Checked = !box.Checked; };
        AddToContent(box, Theme.S(28));
        return box;
    }

    private void BuildAreaStep()
    {
        AddCard(CardVariant.Action, "draw", Localization.T("editor.card_draw"), Localization.T("editor.card_draw_sub"), false, StartDrawing, Theme.S(68));
        AddCard(CardVariant.Action, "kml", Localization.T("editor.card_kml"), Localization.T("editor.card_kml_sub"), false, PickKml, Theme.S(68));
        AddCard(CardVariant.Action, "wpml", Localization.T("editor.card_wpml"), Localization.T("editor.card_wpml_sub"), _wpmlMission != null, PickWpml, Theme.S(68));
        // Named so UpdateTakeoffCard can find it among the content controls.
        AddCard(CardVariant.Action, "takeoff", Localization.T("editor.card_takeoff"), "", _takeoffPoint != null, () => PostToMap(new { type = "pickTakeoff" }), Theme.S(68)).Name = "takeoffCard";
        UpdateTakeoffCard();
        // The area is in hectares, square metres divided by 10,000: 25,000 m² shows as 2.50 ha,
        // and fewer than three corners show 0.
        var area = _surveyPolygon.Count >= 3 ? GeoMath.PolygonAreaSquareMeters(GeoMath.ToPlanar(_surveyPolygon).Planar) / 10_000.0 : 0;
        AddNote(Localization.T("editor.area_size") + ": " + area.ToString("F2", CultureInfo.InvariantCulture) + " ha    "
            + Localization.T("editor.area_corners") + ": " + _surveyPolygon.Count);
    }

    private void UpdateTakeoffCard()
    {
        // Nothing happens unless step 1 is on screen, since only it has the named card.
        if (_content.Controls["takeoffCard"] is not CardButton card) return;
        card.Selected = _takeoffPoint != null;
        card.Subtitle = Localization.T(_takeoffPoint != null ? "editor.card_takeoff_set" : "editor.card_takeoff_unset");
        // The card's properties changed without a rebuild, so it is repainted by hand.
        card.Invalidate();
    }

    private void BuildDroneStep()
    {
        AddCaption(Localization.T("editor.choose_drone"));
        var grid = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = true, BackColor = Theme.Surface };
        foreach (var drone in DroneCatalog.All)
        {
            // Two cards per row: each is half the content width less a small gap.
            var card = new CardButton { Variant = CardVariant.Drone, Title = drone.Name, Selected = drone == _drone, Size = new Size((ContentWidth - Theme.S(8)) / 2, Theme.S(44)), Margin = new Padding(0, 0, Theme.S(4), Theme.S(6)) };
            // Sensor mode indices differ between drones, so the mode resets to 0; the step is
            // rebuilt to show the new selection and modes.
            card.Click += (s, e) => { _drone = drone; _sensorMode = 0; Regenerate(); GoToStep(2); };
            grid.Controls.Add(card);
        }
        // The grid height is one row per two drones, rounded up: five drones give (5+1)/2 = 3
        // rows.
        AddToContent(grid, (DroneCatalog.All.Count + 1) / 2 * Theme.S(50));
        AddCaption(Localization.T("editor.sensor_mode"));
        // Each mode shows its label with its image size as the subtitle.
        AddSegment(_drone.SensorModes.Select(m => (m.Label, $"{m.ImageWidthPx}×{m.ImageHeightPx}")).ToArray(), _sensorMode, i => { _sensorMode = i; Regenerate(); });
        AddNote(Localization.T("editor.drone_note"));
    }

    private void BuildPatternStep()
    {
        AddCaption(Localization.T("editor.survey_mode"));
        AddSegment(new[]
        {
            (Localization.T("editor.mode_2d"), Localization.T("editor.mode_2d_sub")),
            (Localization.T("editor.mode_3d_area"), Localization.T("editor.mode_3d_area_sub")),
            (Localization.T("editor.mode_3d_orbit"), Localization.T("editor.mode_3d_orbit_sub")),
        }, (int)_survey3D, i =>
        {
            // 3D modes need PRO; on refusal the step is rebuilt, which puts the segment back on
            // the stored mode.
            if (i != 0 && !ProAllowed()) { GoToStep(3); return; }
            _survey3D = (Survey3DMode)i;
            Regenerate();
            // The step is rebuilt because the visible fields differ per mode.
            GoToStep(3);
        });

        // Orbit mode shows only object height, distance, rings and speed; altitude and overlap are
        // not asked for.
        if (_survey3D == Survey3DMode.Orbit)
        {
            // Only the value and the route change here; the panel is not rebuilt.
            AddNumber("editor.object_height", 2, 200, _objectHeight, "m", v => { _objectHeight = v; Regenerate(); });
            AddNumber("editor.orbit_distance", 5, 200, _orbitDistance, "m", v => { _orbitDistance = v; Regenerate(); });
            AddCaption(Localization.T("editor.orbit_rings"));
            AddSegment(new[] { (Localization.T("editor.rings_2"), Localization.T("editor.rings_2_sub")), (Localization.T("editor.rings_3"), Localization.T("editor.rings_3_sub")) },
                _orbitRings == 2 ? 0 : 1, i => { _orbitRings = i + 2; Regenerate(); });
            AddNote(Localization.T("editor.orbit_note"));
            // OrbitSummary reads _result as it is when the step is built.
            AddNote(OrbitSummary());
            AddNumber("editor.speed", 1, 15, _speed, "m/s", v => { _speed = v; Regenerate(); });
        }
        else
        {
            AddCaption(Localization.T("editor.preset"));
            // A preset card sets all four values at once and rebuilds the step so the number boxes
            // and selected card follow.
            foreach (var preset in Presets)
                AddCard(CardVariant.Preset, "", Localization.T(preset.Key), $"{preset.Altitude} m · {preset.Speed} m/s · {preset.Front}/{preset.Side}%",
                    _altitude == preset.Altitude && _speed == preset.Speed && _frontOverlap == preset.Front && _sideOverlap == preset.Side,
                    () => { (_altitude, _speed, _frontOverlap, _sideOverlap) = (preset.Altitude, preset.Speed, preset.Front, preset.Side); Regenerate(); GoToStep(3); }, Theme.S(56));
            // The range of 10 to 500 m reaches past the legal height; the warning below is decided
            // when the step is built.
            AddNumber("editor.altitude", 10, 500, _altitude, "m", v => { _altitude = v; Regenerate(); });
            if (_altitude > LegalHeightMeters) _content.Controls.Add(new Label { Text = Localization.T("editor.alt_warn"), AutoSize = true, ForeColor = Theme.Danger });
            AddNumber("editor.speed", 1, 15, _speed, "m/s", v => { _speed = v; Regenerate(); });
            AddNumber("editor.front_overlap", 10, 95, _frontOverlap, "%", v => { _frontOverlap = v; Regenerate(); });
            AddNumber("editor.side_overlap", 10, 95, _sideOverlap, "%", v => { _sideOverlap = v; Regenerate(); });
            if (_survey3D == Survey3DMode.Area)
            {
                AddCaption(Localization.T("editor.oblique_angle"));
                // The three offered oblique angles; the stored pitch is their negative.
                var angles = new[] { 45.0, 60, 70 };
                // The selected index is where the stored angle's absolute value appears; a value
                // not in the list gives -1, shown as the first angle, 45°.
                AddSegment(angles.Select(a => (a + "°", Localization.T($"editor.oblique_{a}_sub"))).ToArray(), Math.Max(0, Array.IndexOf(angles, Math.Abs(_obliquePitch))),
                    i => { _obliquePitch = -angles[i]; Regenerate(); GoToStep(3); });
                AddCaption(Localization.T("editor.nadir_pass"));
                AddSegment(new[] { (Localization.T("editor.nadir_yes"), Localization.T("editor.nadir_yes_sub")), (Localization.T("editor.nadir_no"), Localization.T("editor.nadir_no_sub")) },
                    _includeNadir ? 0 : 1, i => { _includeNadir = i == 0; Regenerate(); GoToStep(3); });
                // The note shows the angle, the nadir text and the oblique margin rounded to whole
                // metres.
                AddNote(Localization.T("editor.area3d_note", Math.Abs(_obliquePitch), _includeNadir ? Localization.T("editor.area3d_note_nadir") : "",
                    Math.Round(GridMissionPlanner.ObliqueMarginMeters(_altitude, _obliquePitch))));
            }
            AddCaption(Localization.T("editor.path_type"));
            // The segment index and the path type enum are cast into each other, so their orders
            // must match.
            AddSegment(new[] { (Localization.T("sidebar.path_full"), Localization.T("sidebar.path_full_sub")), (Localization.T("sidebar.path_turn_only"), Localization.T("sidebar.path_turn_only_sub")) },
                (int)_pathType, i => { _pathType = (WaypointPathType)i; Regenerate(); });
            // Crosshatch is offered only in 2D mode and is PRO-gated.
            if (_survey3D == Survey3DMode.None)
                AddToggle("sidebar.field_crosshatch", "editor.crosshatch_sub", _crosshatch, on => { if (on && !ProAllowed()) return false; _crosshatch = on; Regenerate(); return true; });
        }
        // Terrain following needs PRO; it changes only export altitudes, so the HUD is refreshed
        // instead of re-planning.
        AddToggle("sidebar.field_terrain_following", "editor.terrain_sub", _terrainFollowing, on => { if (on && !ProAllowed()) return false; _terrainFollowing = on; UpdateHud(); return true; });

        AddCaption(Localization.T("editor.advanced"));
        // The flight angle changes the grid, so it re-plans; the three settings below are only
        // stored and read at export.
        AddNumber("editor.flight_angle", 0, 359, _flightAngle, "°", v => { _flightAngle = v; Regenerate(); });
        AddNumber("editor.gimbal", -90, 0, _gimbalPitch, "°", v => _gimbalPitch = v);
        AddChoice("editor.signal_lost", SignalLostOptions, _signalLost, i => _signalLost = i);
        AddChoice("editor.finish", FinishOptions, _finishAction, i => _finishAction = i);
    }

    private void AddChoice(string key, string[] optionKeys, int selected, Action<int> changed)
    {
        var row = new Panel { BackColor = Theme.Surface };
        row.Controls.Add(new Label { Text = Localization.T(key), AutoSize = true, Location = new Point(0, Theme.S(6)), ForeColor = Theme.Navy });
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Theme.S(160), Location = new Point(ContentWidth - Theme.S(164), Theme.S(2)) };
        box.Items.AddRange(optionKeys.Select(k => (object)Localization.T(k)).ToArray());
        // The stored index is selected before the handler is attached, so building does not write
        // it back.
        box.SelectedIndex = selected;
        box.SelectedIndexChanged += (s, e) => changed(box.SelectedIndex);
        row.Controls.Add(box);
        AddToContent(row, Theme.S(32));
    }

    /// <summary>The rings of the generated orbit (one altitude and gimbal pitch per ring, as the planner chose them).</summary>
    private string OrbitSummary()
    {
        // Without both per-waypoint altitude and pitch arrays from the planner, the summary is the
        // "none" text.
        if (_result?.Altitudes is not { } altitudes || _result.GimbalPitches is not { } pitches) return Localization.T("editor.orbit_summary_none");
        var inv = CultureInfo.InvariantCulture;
        // Start index of each complete ring: with rings of N photos each this gives 0, N, 2N, and
        // a partial ring at the end is not listed.
        var rings = Enumerable.Range(0, altitudes.Length / GridMissionPlanner.OrbitPhotosPerRing).Select(r => r * GridMissionPlanner.OrbitPhotosPerRing).ToList();
        // Lists each ring's altitude and pitch from its first photo, plus the total photo count.
        return Localization.T("editor.orbit_summary", string.Join(" / ", rings.Select(i => altitudes[i].ToString("0", inv))),
            altitudes.Length, string.Join(" / ", rings.Select(i => pitches[i].ToString("0", inv) + "°")));
    }

    private void BuildReviewStep()
    {
        AddCaption(Localization.T("editor.check_title"));
        var inv = CultureInfo.InvariantCulture;
        // The checks need a route; without a generated or opened mission only the empty rows are
        // shown.
        var config = _result != null || _wpmlMission != null ? BuildMissionConfig() : null;
        if (config == null)
        {
            AddCheck(false, "editor.check_none", "editor.check_none_detail");
            AddCaption(Localization.T("editor.resume_title"));
            AddNote(Localization.T("editor.resume_no_route"));
            return;
        }
        double maxAltitude = config.MaxAltitude;
        // The height check uses the config's maximum altitude, which includes terrain lift when
        // that is applied.
        AddCheck(maxAltitude <= LegalHeightMeters, maxAltitude <= LegalHeightMeters ? "editor.check_alt_ok" : "editor.check_alt_warn", Localization.T("editor.check_alt_detail", maxAltitude.ToString("0", inv)));
        if (_result != null)
        {
            // The title is passed as finished text; AddCheck leaves text not starting with
            // "editor." as it is.
            AddCheck(true, _result.BatteryCount == 1 ? Localization.T("editor.check_batt_one") : Localization.T("editor.check_batt_many", _result.BatteryCount),
                Localization.T("editor.check_batt_detail", FormatDuration(_result.EstimatedDuration)));
            if (_takeoffPoint is GeoPoint takeoff)
            {
                // The first waypoint is projected onto a plane centred on the takeoff point, so
                // its distance from the origin is the takeoff distance.
                var first = GeoMath.ProjectToPlanar(_result.Waypoints[0], takeoff);
                double distance = GeoMath.Distance(first, new PlanarPoint(0, 0));
                AddCheck(distance < FarTakeoffMeters, distance < FarTakeoffMeters ? "editor.check_takeoff_ok" : "editor.check_takeoff_far", Localization.T("editor.check_takeoff_detail", distance.ToString("0", inv)));
            }
            else AddCheck(false, "editor.check_takeoff_unset", _terrainFollowing ? "editor.check_takeoff_unset_terrain" : "editor.check_takeoff_unset_detail");
            AddGroundChecks();
            if (_survey3D == Survey3DMode.Area)
            {
                double margin = GridMissionPlanner.ObliqueMarginMeters(_altitude, _obliquePitch);
                // The value passed is 3 with the nadir pass and 2 without, together with the
                // oblique margin.
                AddCheck(true, "editor.check_3d_area", Localization.T("editor.check_3d_area_detail", Math.Abs(_obliquePitch), _includeNadir ? 3 : 2, margin.ToString("0", inv)));
                var (planar, _) = GeoMath.ToPlanar(_surveyPolygon);
                // The size is the side of a square of equal area: 6,400 m² gives 80 m, which is
                // flagged as small at an altitude of 100 m.
                double size = Math.Sqrt(GeoMath.PolygonAreaSquareMeters(planar));
                if (size < _altitude) AddCheck(false, "editor.check_3d_small", Localization.T("editor.check_3d_small_detail", size.ToString("0", inv), _altitude.ToString("0", inv)));
            }
            // Orbit routes always get a reminder row with the lowest ring altitude and the orbit
            // distance, taken as at least 5 m.
            if (_survey3D == Survey3DMode.Orbit && _result.Altitudes is { Length: > 0 } rings)
                AddCheck(false, "editor.check_orbit_clear", Localization.T("editor.check_orbit_clear_detail", rings.Min().ToString("0", inv), Math.Max(_orbitDistance, 5).ToString("0", inv)));
        }
        AddCheck(true, "editor.check_format", Localization.T("editor.check_format_detail", config.Waypoints.Count));
        // Always added as a not-ok reminder row.
        AddCheck(false, "editor.check_ratio", "editor.check_ratio_detail");
        BuildResumeSection(config);
    }

    // ---------------------------------------------------------------- resume after a battery swap

    private void BuildResumeSection(MissionConfig config)
    {
        // The resume cards are always offered; their actions check PRO and whether there is a
        // route themselves.
        AddCaption(Localization.T("editor.resume_title"));
        AddCard(CardVariant.Action, "photo", Localization.T("editor.resume_from_photo"), Localization.T("editor.resume_from_photo_sub"), false, PickResumePhotos, Theme.S(68));
        AddCard(CardVariant.Action, "takeoff", Localization.T("editor.resume_from_map"), Localization.T("editor.resume_from_map_sub"), false,
            () => { if (ProAllowed()) PostToMap(new { type = "pickResume" }); }, Theme.S(68));
        // Without a marked point there is no plan, so only the "none" note is shown.
        if (ResumePlan() is not ResumePlan plan)
        {
            AddNote(Localization.T("editor.resume_none"));
            return;
        }
        if (plan.Finished)
        {
            AddNote(Localization.T("editor.resume_finished", config.Waypoints.Count));
        }
        else
        {
            // Time left is the remaining metres divided by speed, with speed floored at 0.1 m/s so
            // a zero speed cannot divide by zero.
            var duration = TimeSpan.FromSeconds(plan.RemainingMeters / Math.Max(config.Speed, 0.1));
            // Batteries needed equals minutes left divided by usable minutes per battery, rounded
            // up and at least 1; for example, 30 minutes left with a 40-minute battery and a
            // reserve fraction of 0.25 need 1, and 31 minutes need 2.
            int batteries = Math.Max(1, (int)Math.Ceiling(duration.TotalMinutes / (Math.Max(_drone.TypicalBatteryMinutes, 1) * (1 - GridMissionPlanner.BatteryReserveFraction))));
            // StopIndex is zero-based, so 1 is added for display; the done share is shown as a
            // rounded percentage.
            AddNote(Localization.T("editor.resume_status", plan.StopIndex + 1, config.Waypoints.Count, Math.Round(plan.DoneFraction * 100)) + "\n"
                + Localization.T("editor.resume_rest", plan.Remaining.Count, FormatDuration(duration), batteries));
            AddNote(Localization.T("editor.resume_opt_djifly", plan.StopIndex + 1));
            AddNote(Localization.T("editor.resume_opt_export"));
        }
        var buttons = new FlowLayoutPanel { BackColor = Theme.Surface, WrapContents = false };
        // Two buttons: export the rest of the route, and clear the mark through
        // SetResumePoint(null).
        foreach (var (key, style, action) in new (string, PillStyle, Action)[] { ("editor.resume_export", PillStyle.Navy, ExportFollowUp), ("editor.resume_clear", PillStyle.Ghost, () => SetResumePoint(null)) })
        {
            var button = new PillButton { Text = Localization.T(key), Style = style, Radius = 10, Height = Theme.S(38), Font = Theme.BodySemibold(9f) };
            button.Width = TextRenderer.MeasureText(button.Text, button.Font).Width + Theme.S(24);
            button.Click += (s, e) => action();
            buttons.Controls.Add(button);
        }
        AddToContent(buttons, Theme.S(44));
    }

    /// <summary>The resume plan for the marked point on the current route, or null when nothing is marked or there is no route.</summary>
    private ResumePlan? ResumePlan() =>
        _resumePoint is GeoPoint point && (_result != null || _wpmlMission != null) ? ResumePlanner.Build(BuildMissionConfig().Waypoints, point) : null;

    /// <summary>
    /// Setting or clearing the mark redraws it, reports the stop point and always switches to step
    /// 4 so the resume section shows the new plan.
    /// </summary>
    private void SetResumePoint(GeoPoint? point)
    {
        _resumePoint = point;
        var plan = DrawResumePoint();
        if (plan != null) SetStatus(plan.Finished ? Localization.T("status.resume_finished") : Localization.T("status.resume_set", plan.StopIndex + 1));
        GoToStep(4);
    }

    /// <summary>Shows the marked point's done path and stop on the map (nothing when there is no plan).</summary>
    private ResumePlan? DrawResumePoint()
    {
        // ResumePlan builds a plan only when a point is marked and a route exists, and it rebuilds
        // the mission config on every call.
        var plan = ResumePlan();
        // With no plan an empty path and a null stop are sent, which is how the map's resume
        // overlay is cleared.
        PostToMap(new { type = "donePath", points = plan?.DonePath.Select(p => new { lat = p.Latitude, lng = p.Longitude }).ToArray() ?? [], stop = plan == null ? null : new { lat = plan.StartPoint.Latitude, lng = plan.StartPoint.Longitude } });
        return plan;
    }

    private void PickResumePhotos()
    {
        // Resuming from photos needs PRO, checked before the file dialog opens.
        if (!ProAllowed()) return;
        using var dialog = new OpenFileDialog { Filter = "JPG (*.jpg;*.jpeg)|*.jpg;*.jpeg", Multiselect = true, Title = Localization.T("editor.resume_photo_dialog") };
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK) ResumeFromPhotos(dialog.FileNames);
    }

    /// <summary>Marks the position of the newest photo with a GPS position as the last photographed point.</summary>
    internal void ResumeFromPhotos(IEnumerable<string> paths)
    {
        // A photo position means nothing without a route to place it on.
        if (_result == null && _wpmlMission == null)
        {
            ShowMessage(Localization.T("editor.resume_no_route"), Localization.T("editor.resume_title"), MessageBoxButtons.OK);
            return;
        }
        // Photos without a GPS position are dropped, and the one with the latest taken time wins.
        var newest = paths.Select(p => (Path: p, Position: ResumePlanner.ReadPhotoPosition(p, out var taken), Taken: taken))
            .Where(p => p.Position != null).OrderByDescending(p => p.Taken).FirstOrDefault();
        // With no usable photo, FirstOrDefault gives the default tuple, whose position is null.
        if (newest.Position is not GeoPoint position)
        {
            ShowMessage(Localization.T("error.resume_no_gps_msg"), Localization.T("editor.resume_title"), MessageBoxButtons.OK);
            return;
        }
        SetResumePoint(position);
        // This status is set after SetResumePoint so it replaces that method's status with the
        // photo's file name.
        if (ResumePlan() is { Finished: false } plan) SetStatus(Localization.T("status.resume_from_photo", Path.GetFileName(newest.Path), plan.StopIndex + 1));
    }

    private void ExportFollowUp()
    {
        // With no unfinished plan the path-taking overload is called with null only to show its
        // message, so no file dialog is opened.
        if (ResumePlan() is not { Finished: false })
        {
            ExportFollowUp(null);
            return;
        }
        using var dialog = new SaveFileDialog { Filter = "DJI WPML (*.kmz)|*.kmz", FileName = Localization.T("editor.resume_file_name") };
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK) ExportFollowUp(dialog.FileName);
    }

    /// <summary>Writes a KMZ of the rest of the route, starting at the stop point.</summary>
    internal void ExportFollowUp(string? path)
    {
        // A null path returns after the checks, which lets the caller above show the message
        // without writing anything.
        var plan = ResumePlan();
        if (plan == null || plan.Finished)
        {
            ShowMessage(Localization.T(plan == null ? "error.resume_no_point_msg" : "error.resume_finished_msg"), Localization.T("editor.resume_title"), MessageBoxButtons.OK);
            return;
        }
        if (path == null) return;
        var route = BuildMissionConfig();
        // The follow-up keeps the route's name, drone, speeds, heading, gimbal and path settings
        // but carries only the remaining waypoints.
        var config = new MissionConfig
        {
            Name = route.Name + " " + Localization.T("editor.resume_suffix"), DroneName = route.DroneName, Altitude = route.Altitude, Speed = route.Speed,
            Heading = route.Heading, GimbalPitch = route.GimbalPitch, PathType = route.PathType, PhotoSpacingMeters = route.PhotoSpacingMeters, Waypoints = plan.Remaining,
        };
        WriteKmz(config, path, "status.resume_exported_to");
    }

    /// <summary>Step 4's terrain and ground rows, from the fetched elevations.</summary>
    private void AddGroundChecks()
    {
        var inv = CultureInfo.InvariantCulture;
        // The terrain row depends only on the lookup state; pending covers both None and Loading.
        if (_terrainFollowing)
        {
            if (_elevation == Elevation.Loaded) AddCheck(true, "editor.check_terrain_on", Localization.T("editor.check_terrain_on_detail", _altitude.ToString("0", inv)));
            else if (_elevation == Elevation.Failed) AddCheck(false, "editor.check_terrain_failed", _elevationError);
            else AddCheck(false, "editor.check_terrain_pending", "editor.check_terrain_pending_detail");
        }
        else AddCheck(true, "editor.check_terrain_off", "editor.check_terrain_off_detail");
        // The ground rows compare against the takeoff ground, so they need a takeoff point.
        if (_takeoffPoint == null) return;

        if (_elevation == Elevation.Loading) AddCheck(false, "editor.check_ground_pending", "editor.check_ground_pending_detail");
        else if (_elevation == Elevation.Failed) AddCheck(false, "editor.check_ground_failed", _elevationError);
        else if (_elevation == Elevation.Loaded && GroundCheck() is var (rise, clearance, below))
        {
            // With terrain following on, altitudes already follow the ground, so the rise and
            // clearance rows are skipped.
            if (!_terrainFollowing)
            {
                // For example, ground rising 70 m under an 80 m flight leaves 10 m of clearance
                // and is flagged as danger.
                if (clearance < MinGroundClearanceMeters) AddCheck(false, "editor.check_ground_danger", Localization.T("editor.check_ground_danger_detail", rise.ToString("0", inv), clearance.ToString("0", inv)));
                else if (rise <= FlatGroundMeters) AddCheck(true, "editor.check_ground_flat", Localization.T("editor.check_ground_flat_detail", Math.Max(0, rise).ToString("0", inv)));
                else AddCheck(true, Localization.T("editor.check_ground_rise", rise.ToString("0", inv)), Localization.T("editor.check_ground_rise_detail", clearance.ToString("0", inv)));
            }
            // Ground more than 1 m below takeoff is reported in both modes.
            if (below > 1) AddCheck(false, "editor.check_below_takeoff", Localization.T("editor.check_below_takeoff_detail", below.ToString("0", inv)));
        }
    }

    /// <summary>How far the ground rises above takeoff, the lowest clearance of the route as exported, and how far the ground falls below takeoff.</summary>
    private (double Rise, double Clearance, double Below) GroundCheck()
    {
        // The exported config is used so clearance reflects any terrain lift; _ground is
        // index-aligned with its waypoints.
        var waypoints = BuildMissionConfig().Waypoints;
        var relative = _ground.Select(g => g - _takeoffGround).ToArray();
        // Ground relative to takeoff: with takeoff at 200 m, waypoint ground at 205, 190 and 230,
        // and 80 m altitude, rise is 30, clearance min(75, 90, 50) = 50, and below is 10.
        return (relative.Max(), waypoints.Select((w, i) => w.Altitude - relative[i]).Min(), -relative.Min());
    }

    /// <summary>Fetches the ground elevation of the takeoff point and every waypoint of the generated route.</summary>
    private async void FetchElevations()
    {
        // A new request number makes any lookup still running stale.
        int request = ++_elevationRequest;
        // Reset first so no old heights are applied while this call runs or returns early.
        _elevation = Elevation.None;
        // A lookup needs both a takeoff point and a generated route.
        if (_takeoffPoint is not GeoPoint takeoff || _result == null) return;
        _elevation = Elevation.Loading;
        SetStatus(Localization.T("status.fetching_elevation"));
        // The takeoff comes first so the answer splits into index 0 for takeoff and the rest for
        // the waypoints in order.
        var points = new[] { (takeoff.Latitude, takeoff.Longitude) }.Concat(_result.Waypoints.Select(p => (p.Latitude, p.Longitude))).ToList();
        try
        {
            var elevations = await ElevationService.GetElevationsAsync(points);
            // A newer request started while this one was awaited, so its result is ignored.
            if (request != _elevationRequest) return;
            (_takeoffGround, _ground, _elevation) = (elevations[0], elevations.Skip(1).ToArray(), Elevation.Loaded);
            SetStatus(Localization.T("status.mission_generated"));
        }
        catch (ElevationLookupException ex)
        {
            if (request != _elevationRequest) return;
            (_elevation, _elevationError) = (Elevation.Failed, ex.Message);
            SetStatus(Localization.T("status.elevation_failed") + " " + ex.Message);
        }
        // The HUD altitude and, on step 4, the checklist depend on the new state.
        UpdateHud();
        if (_step == 4) GoToStep(4);
    }

    private void AddCheck(bool ok, string titleKeyOrText, string detailKeyOrText)
    {
        // Strings starting with "editor." are treated as localisation keys; anything else is shown
        // as given, so callers can pass keys or finished text.
        string Text(string s) => s.StartsWith("editor.", StringComparison.Ordinal) ? Localization.T(s) : s;
        AddToContent(new ChecklistRow(ok, Text(titleKeyOrText), Text(detailKeyOrText)), Theme.S(72));
    }

    /// <summary>
    /// Whole total minutes, then seconds: 1 h 5 min 7 s prints as 65:07.
    /// </summary>
    private static string FormatDuration(TimeSpan duration) => ((int)duration.TotalMinutes).ToString(CultureInfo.InvariantCulture) + ":" + duration.Seconds.ToString("00", CultureInfo.InvariantCulture);

    /// <summary>PRO features (3D, Double Grid, Terrain Following, Resume) need a PRO licence; otherwise the PRO message.</summary>
    private bool ProAllowed()
    {
        // Only a loaded licence marked PRO passes; otherwise the user sees the PRO message and the
        // caller gets false.
        if (_license?.IsPro == true) return true;
        ShowMessage(Localization.T("error.pro_feature_required_msg"), Localization.T("error.pro_feature_required_title"), MessageBoxButtons.OK);
        return false;
    }

    // ---------------------------------------------------------------- area

    private void StartDrawing()
    {
        // Switches to the area step first so the panel matches what the map is doing.
        GoToStep(1);
        PostToMap(new { type = "startDraw" });
    }

    private void ClearArea()
    {
        // The takeoff point is kept; only the area, route, WPML mission and resume mark are
        // dropped.
        _surveyPolygon = new List<GeoPoint>();
        _result = null;
        _wpmlMission = null;
        _resumePoint = null;
        PostToMap(new { type = "clear" });
        UpdateHud();
        // Rebuilds the current step so it no longer shows the cleared data.
        GoToStep(_step);
    }

    private string? PickFile(string filter)
    {
        using var dialog = new OpenFileDialog { Filter = filter };
        // Returns null when the dialog is cancelled.
        return dialog.ShowDialog(FindForm()) == DialogResult.OK ? dialog.FileName : null;
    }

    private void PickKml()
    {
        if (PickFile("KML/KMZ (*.kml;*.kmz)|*.kml;*.kmz") is string path) ImportKml(path);
    }

    private void PickWpml()
    {
        if (PickFile("DJI WPML (*.kmz;*.wpml)|*.kmz;*.wpml") is string path) OpenWpml(path);
    }

    internal void ImportKml(string path)
    {
        try
        {
            var points = KmlImporter.ImportFirstPolygon(path);
            // Fewer than three points can't enclose an area, so this goes through the same
            // import-failed message as a read error.
            if (points.Count < 3) throw new InvalidOperationException("No <Polygon> boundary found in the KML/KMZ file.");
            // Fields change only after a successful import; on failure the previous area stays.
            _surveyPolygon = points;
            _wpmlMission = null;
        }
        catch (Exception ex)
        {
            ShowMessage(Localization.T("error.import_failed_msg", ex.Message), Localization.T("error.import_failed_title"), MessageBoxButtons.OK);
            return;
        }
        // The imported polygon is sent to the map, which would otherwise still show the old one.
        PostToMap(new { type = "loadPolygon", points = _surveyPolygon.Select(p => new { lat = p.Latitude, lng = p.Longitude }) });
        SetStatus(Localization.T("status.area_imported", _surveyPolygon.Count));
        Regenerate();
        GoToStep(1);
    }

    internal void OpenWpml(string path)
    {
        try
        {
            // On failure the current area and route are left untouched.
            _wpmlMission = WpmlImporter.ImportMission(path);
        }
        catch (Exception ex)
        {
            ShowMessage(Localization.T("error.load_failed_msg", ex.Message), Localization.T("error.load_failed_title"), MessageBoxButtons.OK);
            return;
        }
        // An opened WPML route replaces the area and generated route; the map is cleared before
        // the imported route is drawn.
        _surveyPolygon = new List<GeoPoint>();
        _result = null;
        PostToMap(new { type = "clear" });
        DrawRoute();
        UpdateHud();
        SetStatus(Localization.T("status.mission_loaded_wpml", _wpmlMission.Waypoints.Count));
        GoToStep(1);
    }

    // ---------------------------------------------------------------- mission

    private GridMissionOptions BuildOptions()
    {
        // The stored mode index is clamped to the last mode, so mode 2 on a drone with two modes
        // uses mode 1; a drone without modes uses its own image size.
        var mode = _drone.SensorModes.Count > 0 ? _drone.SensorModes[Math.Min(_sensorMode, _drone.SensorModes.Count - 1)] : null;
        // A copy of the drone whose image size comes from the chosen sensor mode.
        var camera = new DroneCameraSpec
        {
            Name = _drone.Name, SensorWidthMm = _drone.SensorWidthMm, SensorHeightMm = _drone.SensorHeightMm, FocalLengthMm = _drone.FocalLengthMm,
            ImageWidthPx = mode?.ImageWidthPx ?? _drone.ImageWidthPx, ImageHeightPx = mode?.ImageHeightPx ?? _drone.ImageHeightPx,
            TypicalBatteryMinutes = _drone.TypicalBatteryMinutes, SensorModes = _drone.SensorModes,
        };
        // Crosshatch is passed only in 2D mode, and 3D options only when a 3D mode is chosen.
        return new GridMissionOptions
        {
            AltitudeMeters = _altitude, SpeedMetersPerSecond = _speed, FrontOverlapPercent = _frontOverlap, SideOverlapPercent = _sideOverlap,
            Camera = camera, TakeoffPoint = _takeoffPoint, PathType = _pathType, Crosshatch = _crosshatch && _survey3D == Survey3DMode.None,
            FlightAngleDegrees = _flightAngle,
            Survey3D = _survey3D == Survey3DMode.None ? null : new Survey3DOptions
            {
                Mode = _survey3D, ObliquePitch = _obliquePitch, IncludeNadir = _includeNadir,
                ObjectHeightMeters = _objectHeight, OrbitDistanceMeters = _orbitDistance, OrbitRings = _orbitRings,
            },
        };
    }

    /// <summary>Plans the mission from the steps' settings, draws it and updates HUD and checklist.</summary>
    private void GenerateMission()
    {
        // Planning needs at least three corners; otherwise the no-area message is shown.
        if (_surveyPolygon.Count < 3)
        {
            ShowMessage(Localization.T("error.no_area_msg"), Localization.T("error.no_area_title"), MessageBoxButtons.OK);
            return;
        }
        try
        {
            // On success any opened WPML mission is dropped and elevations are marked as not
            // fetched, since old ground heights belong to the old waypoints.
            _result = GridMissionPlanner.Generate(_surveyPolygon, BuildOptions());
            _wpmlMission = null;
            _elevation = Elevation.None;
        }
        catch (Exception ex)
        {
            // On failure there is no generated route.
            _result = null;
            ShowMessage(Localization.T("error.mission_create_failed_msg", ex.Message), Localization.T("common.error"), MessageBoxButtons.OK);
            return;
        }
        DrawRoute();
        UpdateHud();
        // Step 4 is rebuilt because its checks depend on the route.
        if (_step == 4) GoToStep(4);
        SetStatus(Localization.T("status.mission_generated"));
        // Started last; when a takeoff is set it replaces the status with its own progress
        // message.
        FetchElevations();
    }

    /// <summary>Settings changed: generate again when there is an area to plan.</summary>
    private void Regenerate()
    {
        // Only plans when there is an area; with fewer corners the settings are just stored.
        if (_surveyPolygon.Count >= 3) GenerateMission();
    }

    private void DrawRoute()
    {
        // A generated route wins over an opened WPML route.
        var points = _result?.Waypoints.Select(p => new { lat = p.Latitude, lng = p.Longitude })
            ?? _wpmlMission?.Waypoints.Select(w => new { lat = w.Latitude, lng = w.Longitude });
        // With neither route an empty list is sent, which clears the route on the map.
        PostToMap(new { type = "route", points = points?.ToArray() ?? [] });
    }

    private void UpdateHud()
    {
        var inv = CultureInfo.InvariantCulture;
        var config = _result != null || _wpmlMission != null ? BuildMissionConfig() : null;
        // GSD, duration, area and batteries exist only for a generated route; points and altitude
        // also come from an opened WPML mission.
        _hud["hud.gsd"].Text = _result != null ? _result.GsdCmPerPixel.ToString("F2", inv) + " cm/px" : "—";
        _hud["hud.points"].Text = config?.Waypoints.Count.ToString(inv) ?? "—";
        _hud["hud.duration"].Text = _result != null ? FormatDuration(_result.EstimatedDuration) : "—";
        _hud["hud.area"].Text = _result != null ? _result.AreaHectares.ToString("F2", inv) + " ha" : "—";
        _hud["hud.battery"].Text = _result != null ? _result.BatteryCount + " " + Localization.T("hud.battery_unit") : "—";
        _hud["hud.altitude"].Text = config != null ? config.MaxAltitude.ToString("0", inv) + " m" : "—";
    }

    /// <summary>The mission to export: the generated route (per-waypoint altitude, gimbal, heading) or the opened WPML mission.</summary>
    private MissionConfig BuildMissionConfig()
    {
        // Callers reach this only when _result or _wpmlMission is set; without a generated route
        // the opened mission is returned as it is.
        if (_result == null) return _wpmlMission!;
        var name = _mission?.Name ?? Localization.T("editor.new_mission");
        // Per waypoint: the altitude is the planner's own, or the general altitude, plus ground
        // minus takeoff ground when terrain following is on and heights are loaded (80 m over
        // ground 30 m above takeoff gives 110 m); heading is used only when the planner gave
        // headings.
        return new MissionConfig
        {
            Name = name, DroneName = _drone.Name, Altitude = _altitude, Speed = _speed, GimbalPitch = _gimbalPitch,
            PathType = _pathType.ToString(), PhotoSpacingMeters = _result.PhotoSpacingMeters,
            Waypoints = _result.Waypoints.Select((p, i) => new Waypoint
            {
                Index = i, Latitude = p.Latitude, Longitude = p.Longitude, Speed = _speed,
                Altitude = (_result.Altitudes?[i] ?? _altitude) + (_terrainFollowing && _elevation == Elevation.Loaded ? _ground[i] - _takeoffGround : 0),
                GimbalPitch = _result.GimbalPitches?[i],
                Heading = _result.Headings?[i] ?? 0,
                FaceHeading = _result.Headings != null,
            }).ToList(),
        };
    }

    /// <summary>
    /// The step 3 menu indices become WPML actions here; any other index falls to go back and go
    /// home.
    /// </summary>
    private WpmlExportOptions BuildExportOptions() => new()
    {
        ExecuteRCLostAction = _signalLost switch { 1 => WpmlReference.RcLostAction.Hover, 2 => WpmlReference.RcLostAction.Landing, _ => WpmlReference.RcLostAction.GoBack },
        ExitOnRCLost = _signalLost == 3 ? WpmlReference.RcLostExitMode.GoContinue : WpmlReference.RcLostExitMode.ExecuteLostAction,
        FinishAction = _finishAction switch { 1 => WpmlReference.FinishAction.NoAction, 2 => WpmlReference.FinishAction.AutoLand, 3 => WpmlReference.FinishAction.GotoFirstWaypoint, _ => WpmlReference.FinishAction.GoHome },
    };

    /// <summary>Exports the mission to <paramref name="path"/> (asked for when null).</summary>
    internal void ExportKmz(string? path = null)
    {
        // Nothing is exported without a generated or opened route.
        if (_result == null && _wpmlMission == null)
        {
            ShowMessage(Localization.T("error.no_mission_to_export_msg"), Localization.T("error.no_mission_title"), MessageBoxButtons.OK);
            return;
        }
        if (path == null)
        {
            // The suggested file name is the saved mission's name, or "mission" for an unsaved
            // one.
            using var dialog = new SaveFileDialog { Filter = "DJI WPML (*.kmz)|*.kmz", FileName = (_mission?.Name ?? "mission") + ".kmz" };
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
            path = dialog.FileName;
        }
        // Terrain following on a generated route blocks export until a takeoff is set and
        // elevations are loaded; the first failing condition picks the message.
        string? blocked = !_terrainFollowing || _result == null ? null
            : _takeoffPoint == null ? Localization.T("error.terrain_needs_takeoff_msg")
            : _elevation == Elevation.Loading ? Localization.T("error.terrain_pending_msg")
            : _elevation == Elevation.Failed ? Localization.T("error.elevation_fetch_failed_msg", _elevationError)
            : _elevation != Elevation.Loaded ? Localization.T("error.terrain_missing_msg") : null;
        if (blocked != null)
        {
            ShowMessage(blocked, Localization.T("error.export_blocked_title"), MessageBoxButtons.OK);
            return;
        }
        // Without terrain following, a loaded clearance under 20 m asks OK or Cancel, and anything
        // but OK stops the export.
        if (!_terrainFollowing && _result != null && _takeoffPoint != null && _elevation == Elevation.Loaded && GroundCheck() is var (rise, clearance, _) && clearance < MinGroundClearanceMeters
            && ShowMessage(Localization.T("error.ground_too_close_msg", rise.ToString("0", CultureInfo.InvariantCulture), clearance.ToString("0", CultureInfo.InvariantCulture)),
                Localization.T("error.export_blocked_title"), MessageBoxButtons.OKCancel) != DialogResult.OK)
            return;
        var config = BuildMissionConfig();
        // A route above the legal height needs an explicit Yes to export.
        if (config.MaxAltitude > LegalHeightMeters && ShowMessage(Localization.T("error.above_legal_height_msg", config.MaxAltitude.ToString("0", CultureInfo.InvariantCulture), LegalHeightMeters),
                Localization.T("error.above_legal_height_title"), MessageBoxButtons.YesNo) != DialogResult.Yes)
            return;
        WriteKmz(config, path, "status.exported_to");
    }

    /// <summary>Writes <paramref name="config"/> as a DJI WPML .kmz with the steps' export options; a failure shows its message.</summary>
    private void WriteKmz(MissionConfig config, string path, string doneStatusKey)
    {
        try
        {
            // The step 3 export options apply only to generated routes; opened WPML routes are
            // written without them.
            WpmlExporter.Export(config, path, _result != null ? BuildExportOptions() : null);
            SetStatus(Localization.T(doneStatusKey, path));
        }
        catch (Exception ex)
        {
            ShowMessage(Localization.T("error.export_failed_msg", ex.Message), Localization.T("error.export_failed_title"), MessageBoxButtons.OK);
        }
    }

    // ---------------------------------------------------------------- save / open

    /// <summary>Saves under <paramref name="name"/> (asked for when null). A new mission of a user who is not PRO first spends the trial.</summary>
    internal async Task SaveToDashboardAsync(string? name = null)
    {
        // Saving needs a signed-in user.
        if (_session?.User == null)
        {
            ShowMessage(Localization.T("error.not_logged_in_msg"), Localization.T("error.not_logged_in_title"), MessageBoxButtons.OK);
            return;
        }
        // There must be a route to save, generated or opened.
        if (_result == null && _wpmlMission == null)
        {
            ShowMessage(Localization.T("error.no_mission_to_save_msg"), Localization.T("error.no_mission_title"), MessageBoxButtons.OK);
            return;
        }
        // Without a given name the dialog asks for one, suggesting the current or default name.
        if (name == null)
        {
            using var dialog = new SaveMissionForm(_mission?.Name ?? Localization.T("editor.new_mission"));
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
            name = dialog.MissionName;
        }
        // Only a mission not yet saved spends a trial: the session is refreshed, the licence
        // checked, and non-PRO users consume a trial mission.
        if (_mission == null)
        {
            try
            {
                await SupabaseAuthClient.EnsureFreshAsync(_credentials, _session, forceRefresh: false);
                _license = await LicenseClient.EnsureLicenseAsync(_credentials, _session);
                if (!_license.IsPro) _license = await LicenseClient.ConsumeTrialMissionAsync(_credentials, _session);
            }
            catch (SupabaseAuthException)
            {
                ShowMessage(Localization.T("error.session_expired_msg"), Localization.T("common.error"), MessageBoxButtons.OK);
                return;
            }
            catch (TrialExhaustedException)
            {
                ShowMessage(Localization.T("error.trial_exhausted_msg"), Localization.T("error.trial_exhausted_title"), MessageBoxButtons.OK);
                return;
            }
            catch (LicenseException ex)
            {
                ShowMessage(Localization.T("error.license_check_failed_msg", ex.Message), Localization.T("common.error"), MessageBoxButtons.OK);
                return;
            }
        }
        // The record is built only after the licence steps succeed.
        var record = BuildRecord(name);
        // Only file, access and JSON errors are turned into a message here.
        try { MissionHistoryStore.Upsert(_session.User.Id, record); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            ShowMessage(Localization.T("error.save_failed_msg", ex.Message), Localization.T("common.error"), MessageBoxButtons.OK);
            return;
        }
        // From here on later saves reuse this record's Id and skip the trial.
        _mission = record;
        UpdateTitle();
        SetStatus(Localization.T("status.saved_to_dashboard", name));
    }

    private MissionRecord BuildRecord(string name)
    {
        // Converts a map point to the stored form.
        GeoPointDto Dto(GeoPoint p) => new() { Lat = p.Latitude, Lng = p.Longitude };
        // Id and CreatedAt come from the open record when there is one, so saving again overwrites
        // it; waypoints are stored only for WPML missions, since grid routes are planned again
        // from their polygon.
        return new MissionRecord
        {
            Id = _mission?.Id ?? Guid.NewGuid().ToString(),
            CreatedAt = _mission?.CreatedAt ?? DateTime.Now,
            Name = name,
            MissionType = _wpmlMission != null ? "Wpml" : "Grid",
            DroneName = _wpmlMission?.DroneName ?? _drone.Name,
            SurveyPolygon = _surveyPolygon.Select(Dto).ToList(),
            AltitudeMeters = _altitude, FrontOverlapPercent = _frontOverlap, SideOverlapPercent = _sideOverlap, SpeedMetersPerSecond = _speed,
            Crosshatch = _crosshatch, PathType = _pathType.ToString(), TerrainFollowing = _terrainFollowing,
            ObliquePitch = _obliquePitch, IncludeNadir = _includeNadir, ObjectHeightMeters = _objectHeight, OrbitDistanceMeters = _orbitDistance, OrbitRings = _orbitRings,
            Survey3D = _survey3D == Survey3DMode.None ? null : _survey3D.ToString(),
            Takeoff = _takeoffPoint is GeoPoint t ? Dto(t) : null,
            Waypoints = _wpmlMission?.Waypoints.Select(w => new WaypointDto { Index = w.Index, Latitude = w.Latitude, Longitude = w.Longitude, Altitude = w.Altitude, Speed = w.Speed, Heading = w.Heading }).ToList() ?? new(),
            ResumePoint = _resumePoint is GeoPoint r ? Dto(r) : null,
        };
    }

    /// <summary>Restores every field of a saved mission and regenerates its route.</summary>
    private void Open(MissionRecord mission)
    {
        // Called from the constructor before the map exists; the ready message sends this state to
        // the page.
        _mission = mission;
        // An unknown drone name keeps the current drone.
        _drone = DroneCatalog.All.FirstOrDefault(d => d.Name == mission.DroneName) ?? _drone;
        _surveyPolygon = mission.SurveyPolygon.Select(p => new GeoPoint(p.Lat, p.Lng)).ToList();
        _takeoffPoint = mission.Takeoff is GeoPointDto t ? new GeoPoint(t.Lat, t.Lng) : null;
        _resumePoint = mission.ResumePoint is GeoPointDto r ? new GeoPoint(r.Lat, r.Lng) : null;
        // Zero or negative stored numbers keep the defaults.
        if (mission.AltitudeMeters > 0) _altitude = mission.AltitudeMeters;
        if (mission.SpeedMetersPerSecond > 0) _speed = mission.SpeedMetersPerSecond;
        if (mission.FrontOverlapPercent > 0) _frontOverlap = mission.FrontOverlapPercent;
        if (mission.SideOverlapPercent > 0) _sideOverlap = mission.SideOverlapPercent;
        // An unknown path type falls back to Full; a null or unknown 3D mode falls back to None.
        _pathType = Enum.TryParse<WaypointPathType>(mission.PathType, out var pathType) ? pathType : WaypointPathType.Full;
        _crosshatch = mission.Crosshatch;
        _terrainFollowing = mission.TerrainFollowing;
        _survey3D = Enum.TryParse<Survey3DMode>(mission.Survey3D, out var mode) ? mode : Survey3DMode.None;
        (_obliquePitch, _includeNadir, _objectHeight, _orbitDistance, _orbitRings) = (mission.ObliquePitch, mission.IncludeNadir, mission.ObjectHeightMeters, mission.OrbitDistanceMeters, mission.OrbitRings);
        // A WPML mission is rebuilt from its stored waypoints, taking speed and altitude from the
        // first one, or the current speed and 0 when there are none.
        if (mission.MissionType == "Wpml")
        {
            _wpmlMission = new MissionConfig
            {
                Name = mission.Name, DroneName = mission.DroneName, Speed = mission.Waypoints.FirstOrDefault()?.Speed ?? _speed,
                Altitude = mission.Waypoints.FirstOrDefault()?.Altitude ?? 0,
                Waypoints = mission.Waypoints.Select(w => new Waypoint { Index = w.Index, Latitude = w.Latitude, Longitude = w.Longitude, Altitude = w.Altitude, Speed = w.Speed, Heading = w.Heading }).ToList(),
            };
            UpdateHud();
        }
        else if (_surveyPolygon.Count >= 3)
        {
            // The grid route is planned again from the restored settings; an ArgumentException
            // just leaves it without a route.
            try { _result = GridMissionPlanner.Generate(_surveyPolygon, BuildOptions()); }
            catch (ArgumentException) { _result = null; }
            UpdateHud();
            // Starts the ground lookup at once when a takeoff was saved.
            FetchElevations();
        }
    }

    // ---------------------------------------------------------------- offline maps

    /// <summary>Fetches the satellite tiles that cover the survey area, at the map's zoom levels, into the tile cache.</summary>
    private async void DownloadOfflineMaps()
    {
        // Tiles are chosen by the area's corners, so an area is required.
        if (_surveyPolygon.Count < 3)
        {
            ShowMessage(Localization.T("error.no_area_msg"), Localization.T("error.no_area_title"), MessageBoxButtons.OK);
            return;
        }
        var corners = _surveyPolygon.Select(p => (p.Latitude, p.Longitude)).ToList();
        // Every zoom from 13 to 19 contributes the tiles covering the corners.
        var tiles = Enumerable.Range(OfflineMinZoom, OfflineMaxZoom - OfflineMinZoom + 1)
            .SelectMany(z => MissionThumbnails.TilesCovering(corners, z).Select(t => (Z: z, t.X, t.Y))).ToList();
        // Large areas are refused before any download starts.
        if (tiles.Count > OfflineTileCap)
        {
            ShowMessage(Localization.T("error.offline_area_too_large_msg", tiles.Count), Localization.T("error.offline_area_too_large_title"), MessageBoxButtons.OK);
            return;
        }
        SetStatus(Localization.T("status.offline_download_starting"));
        int done = 0, failed = 0;
        // Tiles are fetched one after another, and progress updates after each.
        foreach (var (z, x, y) in tiles)
        {
            var file = Path.Combine(TileCacheDir, z.ToString(), x.ToString(), y + ".jpg");
            // Tiles already in the cache are skipped but still counted as done.
            if (!File.Exists(file))
            {
                try
                {
                    var bytes = await MissionThumbnails.FetchTileAsync(z, x, y);
                    // The zoom/x folders are created on demand before the tile is written.
                    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                    File.WriteAllBytes(file, bytes);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
                {
                    failed++;
                }
            }
            done++;
            SetStatus(Localization.T("status.offline_download_progress", done, tiles.Count));
        }
        // The final status says whether all tiles were fetched or how many succeeded.
        SetStatus(failed == 0
            ? Localization.T("status.offline_download_done", tiles.Count)
            : Localization.T("status.offline_download_done_with_failures", tiles.Count - failed, tiles.Count));
    }
}

/// <summary>The "save to dashboard" name dialog.</summary>
public class SaveMissionForm : FieldsForm
{
    /// <summary>
    /// The first field's text without surrounding spaces.
    /// </summary>
    public string MissionName => Fields[0].Text.Trim();

    /// <summary>
    /// The base form gets a title and one labelled field prefilled with the suggested name.
    /// </summary>
    public SaveMissionForm(string name) : base(Localization.T("dialog.save_mission_title"), (Localization.T("dialog.save_mission_label"), name))
    {
        // Saving is allowed only with a non-blank name: "  " trims to empty and cannot be saved.
        CanSave = () => MissionName.Length > 0;
    }
}
