/*
 * Builds and drives the main window after sign-in: a header plus a scrolling body of greeting,
 * license and promo banners, three stat cards and a searchable grid of mission cards, or a
 * full-window mission editor in place of all of that. RebuildUI swaps the single root control
 * between the two views, and LayoutBody sizes the body to the current viewport width. Mission data
 * comes from MissionHistoryStore and is re-read by RefreshMissionList after every local edit or
 * remote sync that reports a change. UI rebuilds triggered from event handlers are deferred
 * through AfterCurrentEvent. License and update state are fetched once on Load and refreshed after
 * an upgrade or after leaving the editor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

namespace BravoMex
{
    public class DashboardForm : Form
    {
        private readonly SupabaseSession _session;
        /// <summary>
        /// Loaded once per form; every network call below (sync, license, checkout, update and
        /// release lookups, sign-out) uses these same credentials.
        /// </summary>
        private readonly SupabaseCredentials _credentials = SupabaseCredentials.Load();
        /// <summary>
        /// Null until a license fetch succeeds; ApplyLicenseToUi hides the plan chip and license
        /// banner while it is null.
        /// </summary>
        private LicenseStatus _license;
        /// <summary>
        /// Non-null while the editor replaces the mapper view; RebuildUI, ApplyLicenseToUi and
        /// SyncMissionsAsync all check it to leave the editor alone.
        /// </summary>
        private MissionEditorControl _activeEditor;
        /// <summary>
        /// The one control currently added to the form: either the mapper panel built by RebuildUI
        /// or the active editor itself.
        /// </summary>
        private Control _root;
        private Panel _scroll;           // scrolling mission-list viewport
        private FlowLayoutPanel _column;  // fixed-width content column, centered in the viewport
        private Panel _greetingRow;
        private PillButton _newMissionButton;
        private Panel _licenseBanner;
        private Label _bannerTitle;
        private Label _bannerMessage;
        private PillButton _upgradeButton;
        private Panel _pk3dBanner;       // "Also works with PetaKeun3D" promo
        private Label _pk3dMessage;
        private PillButton _pk3dButton;
        /// <summary>
        /// Cleared and refilled on every rebuild, so it always holds the three cards of the current
        /// body; LayoutBody and RefreshMissionList index into it.
        /// </summary>
        private readonly List<StatCard> _statCards = new List<StatCard>();
        private FlowLayoutPanel _statsRow;
        private Panel _missionsHeader;
        private Label _missionCountLabel;
        private Panel _searchFrame;
        private TextBox _searchBox;
        private FlowLayoutPanel _missionGrid;
        private Chip _planChip;

        /// <summary>
        /// Null until the Load handler's fetch returns, and stays null if that fetch yields
        /// nothing; ApplyPetaKeun3DBanner and OpenPetaKeun3D read it.
        /// </summary>
        private UpdateChecker.Release _pk3dRelease;

        public bool SignOutRequested { get; private set; }

        private AppTab _tab = AppTab.Mapper;
        /// <summary>
        /// Starts at MinValue so the first time-since-sync check in Activated always passes.
        /// </summary>
        private DateTime _lastSyncUtc = DateTime.MinValue;

        public DashboardForm(SupabaseSession session)
        {
            _session = session;
            Text = "SKYPLOT MAPPER";
            // Falls back to a 1920×1080 area when there is no primary screen, so the size clamps
            // below always have bounds.
            var areaRect = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
            // Each size is the scaled design size, capped at the working area so the window never
            // opens larger than the screen.
            Width = Math.Min(Theme.S(1328), areaRect.Width);
            Height = Math.Min(Theme.S(840), areaRect.Height);
            MinimumSize = new Size(Math.Min(Theme.S(1000), areaRect.Width), Math.Min(Theme.S(640), areaRect.Height));
            BackColor = Theme.Bg;
            StartPosition = FormStartPosition.CenterScreen;
            Font = Theme.Body(9.5f);
            Icon = AppAssets.LoadAppIcon();
            // Built here, before Load, so the window has its full content the first time it is
            // shown.
            RebuildUI();

            // Runs each step in turn, each awaited before the next: local list, release lookup and
            // banner, then remote sync, license, and finally the update prompt.
            Load += async (s, e) =>
            {
                RefreshMissionList();
                _lastSyncUtc = DateTime.UtcNow;   // this handler's own sync below is the first: Activated must not start another meanwhile
                // Start the (small) app-update lookup before awaiting anything else, so the
                // check-update popup below never runs while a slower fetch is still pending.
                _pk3dRelease = await UpdateChecker.FetchPetaKeun3DAsync(_credentials);
                // The banner was built before the release was known, so it is re-applied and
                // re-laid out now that _pk3dRelease may be set.
                ApplyPetaKeun3DBanner();
                LayoutBody();
                await SyncMissionsAsync();
                await RefreshLicenseAsync();
                await UpdateChecker.CheckAndPromptAsync(this, _credentials);
            };
            // Re-syncs when the window regains focus, but at most once a minute. For example, with
            // a sync at 10:00:00, activating at 10:00:45 does nothing and at 10:01:05 starts one;
            // SyncMissionsAsync is not awaited here, so the handler returns at once.
            Activated += (s, e) =>
            {
                if (DateTime.UtcNow - _lastSyncUtc > TimeSpan.FromMinutes(1)) SyncMissionsAsync();
            };
        }

        /// <summary>
        /// Pulls remote mission changes and redraws the list only when the sync reports a change.
        /// </summary>
        private async Task SyncMissionsAsync()
        {
            // Stamped before the await, so an Activated event that fires while this sync is still
            // running sees a recent time and does not start a second one.
            _lastSyncUtc = DateTime.UtcNow;
            var result = await MissionSync.SyncAsync(_credentials, _session);
            if (!result.Changed) return;
            // An open editor will pick the new copy up the next time it's opened rather
            // than being refreshed out from under the user while they're typing.
            if (!IsDisposed && _activeEditor == null) RefreshMissionList();
        }
        
        /// <summary>
        /// Replaces the root control with either the active editor or a freshly built mapper view,
        /// then refills the new view's data.
        /// </summary>
        private void RebuildUI()
        {
            SuspendLayout();
            if (_root != null)
            {
                Controls.Remove(_root);
                // The editor is not disposed here, because this same editor is the control that
                // becomes the new root when one is active.
                if (_root != _activeEditor) _root.Dispose();
            }
            // BuildBody adds new stat cards, so the old ones must go first or the list would hold
            // cards of a disposed body.
            _statCards.Clear();

            if (_activeEditor != null)
            {
                _activeEditor.Dock = DockStyle.Fill;
                _root = _activeEditor;
            }
            else
            {
                var mapper = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
                mapper.Controls.Add(BuildBody());
                // Controls docked later take their space first, so the Top-docked header is added
                // after the Fill body to end up above it.
                mapper.Controls.Add(BuildHeader());   // Dock=Top added last → docks outermost above the body
                _root = mapper;
            }

            Controls.Add(_root);
            ResumeLayout(true);
            // These three steps need the body's fields, which only exist when the mapper view was
            // just built.
            if (_activeEditor == null)
            {
                RefreshMissionList();
                ApplyLicenseToUi();
                LayoutBody();
            }
        }
        /// <summary>
        /// Clears every reference into the mapper body; LayoutBody and RefreshMissionList then see
        /// null fields and return without touching anything.
        /// </summary>
        private void ForgetMapperBody()
        {
            _scroll = null; _column = null; _greetingRow = null; _newMissionButton = null;
            _licenseBanner = null; _bannerTitle = null; _bannerMessage = null; _upgradeButton = null;
            _pk3dBanner = null; _pk3dMessage = null; _pk3dButton = null;
            _statsRow = null; _missionsHeader = null; _missionCountLabel = null;
            _searchFrame = null; _searchBox = null; _missionGrid = null;
        }
        /// <summary>
        /// Selecting the already-selected tab does nothing; otherwise the header and body are
        /// rebuilt after the click finishes.
        /// </summary>
        private void SelectTab(AppTab tab) { if (_tab == tab) return; _tab = tab; AfterCurrentEvent(RebuildUI); }
        /// <summary>
        /// BeginInvoke posts the action to run once the current event handler returns, so a rebuild
        /// never disposes the control whose event is still running. A disposed form skips it,
        /// because BeginInvoke needs a live handle.
        /// </summary>
        private void AfterCurrentEvent(Action action) { if (IsDisposed) return; BeginInvoke(action); }

        /// <summary>
        /// ShowEditor(null) is what the new-mission button passes; the editor gets that null as its
        /// mission.
        /// </summary>
        private void ShowEditor(MissionRecord mission)
        {
            AfterCurrentEvent(() =>
            {
                var editor = new MissionEditorControl(_session, mission);
                // Going back clears _activeEditor before rebuilding so RebuildUI builds the mapper
                // view. It sets _root to null so RebuildUI does not try to remove or dispose the
                // editor a second time.
                editor.BackRequested += () => AfterCurrentEvent(() =>
                {
                    _activeEditor = null;
                    Controls.Remove(editor);
                    editor.Dispose();
                    _root = null;
                    RebuildUI();
                    // Pick up any trial charge / license change from a mission just flown.
                    RefreshLicenseAsync();
                });
                // Set before RebuildUI so the rebuild takes the editor branch and makes it the
                // root.
                _activeEditor = editor;
                RebuildUI();
            });
        }
        /// <summary>
        /// Choosing the current language again is ignored; otherwise every text is re-read through
        /// Localization.T on the rebuild.
        /// </summary>
        private void SetLanguage(AppLanguage language)
        {
            if (Localization.Current == language) return;
            Localization.Current = language;
            AfterCurrentEvent(RebuildUI);
        }

        /// <summary>
        /// Fetches the license (touching the trial row on first run) and applies it to the
        /// chip / upgrade banner. Network is best-effort — a failure here just leaves the
        /// chip hidden rather than blocking the dashboard.
        /// </summary>
        private async Task RefreshLicenseAsync()
        {
            // Without a session or configured credentials nothing is fetched, and _license keeps
            // its previous value.
            if (_session == null || !_credentials.IsConfigured) return;
            try
            {
                _license = await LicenseClient.EnsureLicenseAsync(_credentials, _session);
            }
            catch
            {
                // On any failure _license keeps its old value and the UI is not re-applied.
                return;
            }
            ApplyLicenseToUi();
        }

        /// <summary>
        /// Maps _license to the header chip and the license banner: Pro shows a coral chip and no
        /// banner; otherwise a trial chip and a banner with trial-available or expired wording.
        /// </summary>
        private void ApplyLicenseToUi()
        {
            // While the editor is shown the chip and banner are not part of the form; the next
            // RebuildUI calls this again.
            if (_activeEditor != null) return;
            // The chip exists only once BuildHeader has run, so an early call is ignored.
            if (_planChip == null || _planChip.IsDisposed) return;
            if (_license == null) { _planChip.Visible = false; if (_licenseBanner != null) _licenseBanner.Visible = false; return; }

            _planChip.Visible = true;
            if (_license.IsPro)
            {
                _planChip.Text = Localization.T("dashboard.badge_pro");
                _planChip.Fill = Theme.Coral; _planChip.Fore = Theme.CoralInk; _planChip.Invalidate();
                if (_licenseBanner != null) _licenseBanner.Visible = false;
            }
            else
            {
                _planChip.Text = Localization.T("dashboard.badge_trial");
                _planChip.Fill = Theme.Bg; _planChip.Fore = Theme.Navy; _planChip.Invalidate();
                if (_licenseBanner != null)
                {
                    if (_license.TrialAvailable)
                    {
                        _bannerTitle.Text = Localization.T("dashboard.banner_trial_title");
                        _bannerMessage.Text = Localization.T("dashboard.banner_trial_msg");
                    }
                    else
                    {
                        _bannerTitle.Text = Localization.T("dashboard.banner_expired_title");
                        _bannerMessage.Text = Localization.T("dashboard.banner_expired_msg");
                    }
                    _licenseBanner.Visible = true;
                    // Showing the banner changes the column's content, so the banner's button and
                    // message are re-positioned for the current width.
                    LayoutBody();
                }
            }
        }

        private void OpenProfileDialog()
        {
            // Profiles are stored per user id, so without a signed-in user there is nothing to
            // open.
            var userId = _session?.User?.Id;
            if (userId == null) return;
            var current = UserProfileStore.Load(userId);
            using var dialog = new ProfileForm(_session?.User?.Email ?? "", current);
            // Cancelling leaves the stored profile and the UI unchanged.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            UserProfileStore.Save(userId, dialog.Result);
            AfterCurrentEvent(RebuildUI);   // greeting + header both read the name
        }

        /// <summary>
        /// Opens the Pro checkout in the default browser (rather than WebView2) so the
        /// payment happens in the user's normal browser with its autofill/password manager,
        /// then lets them come back and refresh.
        /// </summary>
        private async void OnUpgradeClicked()
        {
            if (!_credentials.IsConfigured)
            {
                MessageBox.Show(this, Localization.T("dashboard.supabase_not_configured"), Localization.T("common.error"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Disabled for the whole round-trip so a second click cannot start a second checkout.
            _upgradeButton.Enabled = false;
            _upgradeButton.Text = Localization.T("dashboard.upgrade_opening");
            try
            {
                var url = await LicenseClient.CreateUpgradeCheckoutAsync(_credentials, _session);
                Browser.Open(url);

                var answer = MessageBox.Show(
                    this,
                    Localization.T("dashboard.upgrade_waiting_msg"),
                    Localization.T("dashboard.upgrade_waiting_title"),
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                // OK means the user says they are done paying, so the license is fetched again;
                // Cancel keeps the current chip and banner.
                if (answer == DialogResult.OK) await RefreshLicenseAsync();
            }
            catch (LicenseException ex)
            {
                MessageBox.Show(this, ex.Message, Localization.T("dashboard.upgrade_failed_title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _upgradeButton.Enabled = true;
                _upgradeButton.Text = Localization.T("dashboard.upgrade_button");
            }
        }

        private const string TutorialUrl = "https://app.skyplot.example/tutorial.html";

        /// <summary>
        /// Builds the top bar: painted wordmark, tab buttons from the left, and a right-docked row
        /// of action buttons, email, plan chip and language toggle.
        /// </summary>
        private Control BuildHeader()
        {
            var header = new Panel { Dock = DockStyle.Top, Height = Theme.S(64), BackColor = Theme.Navy };
            var logoBox = new RectangleF(Theme.S(28), Theme.S(10), Theme.S(80), Theme.S(44));
            header.Paint += (s, e) => Icons.DrawWordmark(e.Graphics, logoBox);
            header.AccessibleName = "SKYPLOT MAPPER";

            int x = (int)logoBox.Right + Theme.S(24);
            // The tab list has a single entry; x advances past each button so that FitTabs knows
            // where the tabs end.
            foreach (var (tab, label, accent, glyph) in new[]
            {
                (AppTab.Mapper,    Localization.T("tab.mapper"),    Theme.Teal,    "mapper"),
            })
            {
                var tabButton = new AppTabButton(label, accent, glyph) { Selected = _tab == tab, Location = new Point(x, Theme.S(12)) };
                tabButton.Click += (s, e) => SelectTab(tab);
                header.Controls.Add(tabButton);
                x += tabButton.Width + Theme.S(6);
            }

            var right = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                AutoSize = true, BackColor = Theme.Navy,
                Padding = new Padding(0, Theme.S(13), Theme.S(20), 0)
            };
            var signOutButton = new PillButton { Text = Localization.T("dashboard.sign_out"), Style = PillStyle.OnNavy, IconName = "logout", Radius = 10, Font = Theme.BodySemibold(9f) };
            signOutButton.Size = new Size(MeasurePill(signOutButton), Theme.S(38));
            signOutButton.Margin = new Padding(Theme.S(8), 0, 0, 0);
            // The flag is set before the await, so it is already true by the time Close runs after
            // the server sign-out returns.
            signOutButton.Click += async (s, e) =>
            {
                SignOutRequested = true;
                await SupabaseAuthClient.SignOutAsync(_credentials, _session);
                Close();
            };
            var profileButton = new PillButton { Text = Localization.T("dashboard.my_profile"), Style = PillStyle.OnNavy, IconName = "user", Radius = 10, Font = Theme.BodySemibold(9f) };
            profileButton.Size = new Size(MeasurePill(profileButton), Theme.S(38));
            profileButton.Margin = new Padding(Theme.S(8), 0, 0, 0);
            profileButton.Click += (s, e) => OpenProfileDialog();
            var tutorialButton = new PillButton { Text = Localization.T("dashboard.tutorial"), Style = PillStyle.OnNavy, Radius = 10, Font = Theme.BodySemibold(9f) };
            tutorialButton.Size = new Size(MeasurePill(tutorialButton), Theme.S(38));
            tutorialButton.Margin = new Padding(Theme.S(8), 0, 0, 0);
            tutorialButton.Click += (s, e) => Browser.Open(TutorialUrl);
            var checkUpdateButton = new PillButton { Text = Localization.T("update.check_button"), Style = PillStyle.OnNavy, Radius = 10, Font = Theme.BodySemibold(9f) };
            checkUpdateButton.Size = new Size(MeasurePill(checkUpdateButton), Theme.S(38));
            checkUpdateButton.Margin = new Padding(Theme.S(8), 0, 0, 0);
            checkUpdateButton.Click += async (s, e) =>
            {
                checkUpdateButton.Enabled = false;
                try { await UpdateChecker.CheckManuallyAsync(this, _credentials); }
                finally { if (!checkUpdateButton.IsDisposed) checkUpdateButton.Enabled = true; }
            };
            var emailLabel = new Label
            {
                Text = _session?.User?.Email ?? "", AutoSize = true,
                Font = Theme.Body(9f), ForeColor = Theme.NavyMuted, BackColor = Theme.Navy,
                Margin = new Padding(Theme.S(12), Theme.S(10), Theme.S(4), 0)
            };
            // Kept in a field so ApplyLicenseToUi can set its text and colors later; hidden until
            // a license is known.
            _planChip = new Chip
            {
                Visible = false,
                Margin = new Padding(Theme.S(12), Theme.S(8), 0, 0),
                Size = new Size(Theme.S(58), Theme.S(24))
            };
            var languageToggle = new LanguageToggle(Localization.T("dashboard.lang_id"), Localization.T("dashboard.lang_en"), Localization.Current == AppLanguage.English)
            {
                Margin = new Padding(Theme.S(12), Theme.S(4), 0, 0)
            };
            // The toggle reports a bool: true picks English, false picks Indonesian.
            languageToggle.LanguagePicked += english => SetLanguage(english ? AppLanguage.English : AppLanguage.Indonesian);
            // The panel flows left to right, so controls appear in this insertion order, with
            // sign-out leftmost and the language toggle at the right edge.
            right.Controls.Add(signOutButton);
            right.Controls.Add(profileButton);
            right.Controls.Add(tutorialButton);
            right.Controls.Add(checkUpdateButton);
            right.Controls.Add(emailLabel);
            right.Controls.Add(_planChip);
            right.Controls.Add(languageToggle);
            header.Controls.Add(right);

            // Logo + email can't both fit on a narrow window; drop the email first so
            // the tabs never collide with it.
            int tabsRight = x;
            // The email is made visible first so GetPreferredSize measures the right panel with it
            // included. For example, tabs ending at 200, a gap of 16, a right panel of 900 and a
            // header 1000 wide need 1116, so the email is hidden.
            void FitTabs()
            {
                emailLabel.Visible = true;
                int needed = tabsRight + Theme.S(16) + right.GetPreferredSize(Size.Empty).Width;
                emailLabel.Visible = needed <= header.ClientSize.Width;
            }
            header.Resize += (s, e) => FitTabs();
            FitTabs();

            return header;
        }

        /// <summary>
        /// Width of a pill: measured text plus room for the icon when IconName is set, plus fixed
        /// padding. For example, text measuring 60 with the two Theme.S terms at 26 and 32 gives
        /// 118; without an icon, 92.
        /// </summary>
        private static int MeasurePill(PillButton b) =>
            TextRenderer.MeasureText(b.Text, b.Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width
            + (string.IsNullOrEmpty(b.IconName) ? 0 : Theme.S(26)) + Theme.S(32);

        /// <summary>
        /// Computed once when the class is first used and shared by every form instance.
        /// </summary>
        private static readonly int MaxContentWidth = Theme.S(1240);
        private static readonly int CardMinWidth = Theme.S(280);
        private static readonly int Gap = Theme.S(16);

        /// <summary>
        /// Builds the scrolling body: a fixed-width column, centered by LayoutBody, stacking
        /// greeting, both banners, stat row, missions header and card grid in that order.
        /// </summary>
        private Control BuildBody()
        {
            _scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg };
            // GrowOnly auto-size lets the column grow to fit its content but never shrink on its
            // own.
            _column = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowOnly, BackColor = Theme.Bg,
                Padding = new Padding(0, Theme.S(32), 0, Theme.S(48))
            };
            _scroll.Controls.Add(_column);
            // Every viewport resize re-centers the column and recomputes all widths.
            _scroll.Resize += (s, e) => LayoutBody();

            // The greeting prefers the stored profile name, then the part of the email before '@',
            // then "there".
            var namePart = _session?.User?.Id != null ? UserProfileStore.Load(_session.User.Id).FullName : "";
            var firstName = !string.IsNullOrWhiteSpace(namePart)
                ? namePart
                : _session?.User?.Email?.Split('@')[0] ?? "there";
            _greetingRow = new Panel { Height = Theme.S(78), BackColor = Theme.Bg, Margin = new Padding(0, 0, 0, Theme.S(20)) };
            _greetingRow.Controls.Add(new Label { Text = Localization.T("dashboard.welcome_caption"), AutoSize = true, Location = new Point(0, 0), Font = Theme.Mono(8.5f), ForeColor = Theme.TealText });
            // UseMnemonic is off so an '&' in a user's name is shown rather than treated as an
            // access-key marker.
            _greetingRow.Controls.Add(new Label { Text = Localization.T("dashboard.greeting", firstName), AutoSize = true, UseMnemonic = false, Location = new Point(0, Theme.S(20)), Font = Theme.DisplayBold(24f), ForeColor = Theme.Navy });
            _newMissionButton = new PillButton { Text = Localization.T("dashboard.new_mission"), Style = PillStyle.Coral, IconName = "plus", Radius = 14, Font = Theme.Display(12f) };
            _newMissionButton.Size = new Size(MeasurePill(_newMissionButton) + Theme.S(12), Theme.S(50));
            _newMissionButton.Click += (s, e) => ShowEditor(null);
            _greetingRow.Controls.Add(_newMissionButton);
            _column.Controls.Add(_greetingRow);

            _column.Controls.Add(BuildLicenseBanner());
            _column.Controls.Add(BuildPetaKeun3DBanner());

            _statsRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true,
                BackColor = Theme.Bg, Margin = new Padding(0, 0, 0, Theme.S(28))
            };
            foreach (var key in new[] { "dashboard.stat_missions", "dashboard.stat_area", "dashboard.stat_month" })
            {
                var card = new StatCard { Caption = Localization.T(key), Height = Theme.S(92) };
                _statCards.Add(card);
                _statsRow.Controls.Add(card);
            }
            _column.Controls.Add(_statsRow);

            _missionsHeader = new Panel { Height = Theme.S(48), BackColor = Theme.Bg, Margin = new Padding(0, 0, 0, Theme.S(14)) };
            var title = new Label { Text = Localization.T("dashboard.my_missions"), AutoSize = true, Location = new Point(0, Theme.S(8)), Font = Theme.DisplayBold(16f), ForeColor = Theme.Navy };
            _missionsHeader.Controls.Add(title);
            _missionCountLabel = new Label { AutoSize = true, Font = Theme.Body(9f), ForeColor = Theme.Muted };
            _missionsHeader.Controls.Add(_missionCountLabel);
            // Keeps the count label 10 scaled pixels right of the title whenever the title's size
            // changes; the next line places it once for the initial size.
            title.SizeChanged += (s, e) => _missionCountLabel.Location = new Point(title.Right + Theme.S(10), Theme.S(17));
            _missionCountLabel.Location = new Point(title.Right + Theme.S(10), Theme.S(17));
            _searchBox = new TextBox();
            _searchFrame = new Panel { Size = new Size(Theme.S(300), Theme.S(44)), BackColor = Theme.Bg };
            _searchFrame.Paint += (s, e) =>
            {
                // The frame's border is teal while the box has focus, which is why the focus
                // handlers below invalidate the frame.
                Theme.PaintCard(e.Graphics, _searchFrame.ClientRectangle, Theme.S(12), Theme.Surface,
                    _searchBox.Focused ? Theme.Teal : Theme.LineStrong, Theme.S(1.5f));
                Icons.Draw(e.Graphics, "search",
                    new RectangleF(Theme.S(12), (_searchFrame.Height - Theme.S(18)) / 2f, Theme.S(18), Theme.S(18)),
                    Theme.Muted);
            };
            _searchBox.BorderStyle = BorderStyle.None;
            _searchBox.Font = Theme.Body(10f);
            _searchBox.ForeColor = Theme.Navy;
            _searchBox.BackColor = Theme.Surface;
            NativeMethods.SetCueBanner(_searchBox, Localization.T("dashboard.search"));
            _searchBox.AccessibleName = Localization.T("dashboard.search");
            _searchBox.GotFocus += (s, e) => _searchFrame.Invalidate();
            _searchBox.LostFocus += (s, e) => _searchFrame.Invalidate();
            // A BorderStyle.None TextBox's preferred height is its font height (~24px at
            // 100% DPI), not the control height asked of SetBounds — SetBounds alone leaves
            // the text rendered at the very top edge instead of vertically centered.
            _searchBox.SetBounds(Theme.S(38), (_searchFrame.Height - _searchBox.PreferredHeight) / 2,
                _searchFrame.Width - Theme.S(50), _searchBox.PreferredHeight);
            // Each keystroke rebuilds the grid with the new filter.
            _searchBox.TextChanged += (s, e) => RefreshMissionList();
            _searchFrame.Controls.Add(_searchBox);
            _missionsHeader.Controls.Add(_searchFrame);
            _column.Controls.Add(_missionsHeader);

            // Columns/width are computed explicitly in LayoutBody; no horizontal padding
            // here so a full-width header (empty/no-results state) doesn't overflow the
            // column's fixed width.
            _missionGrid = new FlowLayoutPanel(); _missionGrid.FlowDirection = FlowDirection.LeftToRight; _missionGrid.WrapContents = true; _missionGrid.AutoSize = true;
            _missionGrid.AutoSizeMode = AutoSizeMode.GrowOnly; _missionGrid.BackColor = Theme.Bg;
            _missionGrid.Margin = Padding.Empty;
            _column.Controls.Add(_missionGrid);

            return _scroll;
        }

        /// <summary>
        /// Builds the hidden license banner; ApplyLicenseToUi fills its text and shows it, and
        /// LayoutBody places the button and sizes the message.
        /// </summary>
        private Control BuildLicenseBanner()
        {
            _licenseBanner = new Panel { Height = Theme.S(96), BackColor = Theme.Bg, Visible = false, Margin = new Padding(0, 0, 0, Theme.S(24)) };
            _licenseBanner.Paint += (s, e) =>
            {
                var g = e.Graphics;
                Theme.PaintCard(g, _licenseBanner.ClientRectangle, Theme.S(18), Theme.CoralTint, Theme.CoralLine, 1f);
                var iconRect = new Rectangle(Theme.S(20), (_licenseBanner.Height - Theme.S(48)) / 2, Theme.S(48), Theme.S(48));
                Theme.PaintCard(g, iconRect, Theme.S(14), Theme.Coral, Color.Transparent, 1f);
                using var f = Theme.Mono(9f);
                TextRenderer.DrawText(g, "PRO", f, iconRect, Theme.CoralInk,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            };
            _bannerTitle = new Label { AutoSize = true, Font = Theme.BodySemibold(11f), ForeColor = Theme.Navy, BackColor = Theme.CoralTint, Location = new Point(Theme.S(84), Theme.S(18)) };
            _licenseBanner.Controls.Add(_bannerTitle);
            // Fixed size with ellipsis so long messages are cut off instead of running under the
            // upgrade button; LayoutBody sets the width.
            _bannerMessage = new Label { AutoSize = false, AutoEllipsis = true, Font = Theme.Body(9.25f), ForeColor = Theme.Muted, BackColor = Theme.CoralTint, Location = new Point(Theme.S(84), Theme.S(44)) };
            _licenseBanner.Controls.Add(_bannerMessage);
            // Placed at the origin only for now; LayoutBody moves it to the right edge once the
            // banner width is known.
            _upgradeButton = new PillButton { Text = Localization.T("dashboard.upgrade_button"), Style = PillStyle.Navy, Radius = 12, Location = new Point(0, 0) };
            _upgradeButton.Size = new Size(MeasurePill(_upgradeButton) + Theme.S(16), Theme.S(44));
            _upgradeButton.Click += (s, e) => OnUpgradeClicked();
            _licenseBanner.Controls.Add(_upgradeButton);
            return _licenseBanner;
        }

        /// <summary>
        /// PetaKeun3D promo banner. Hidden unless PetaKeun3D is installed locally or a
        /// PetaKeun3D release is available to download.
        /// </summary>
        private Control BuildPetaKeun3DBanner()
        {
            _pk3dBanner = new Panel { Height = Theme.S(96), BackColor = Theme.Bg, Visible = false, Margin = new Padding(0, 0, 0, Theme.S(24)) };
            _pk3dBanner.Paint += (s, e) =>
            {
                var g = e.Graphics;
                Theme.PaintCard(g, _pk3dBanner.ClientRectangle, Theme.S(18), Theme.TealTint, Theme.Line, 1f);
                var iconRect = new Rectangle(Theme.S(20), (_pk3dBanner.Height - Theme.S(48)) / 2, Theme.S(48), Theme.S(48));
                Theme.PaintCard(g, iconRect, Theme.S(14), Color.White, Theme.Line, 1f);
                int pad = Theme.S(3);
                AppAssets.Draw(g, "petakeun3d.png", new RectangleF(iconRect.X + pad, iconRect.Y + pad,
                    iconRect.Width - pad * 2, iconRect.Height - pad * 2), 1f);
            };
            _pk3dBanner.Controls.Add(new Label { Text = Localization.T("dashboard.pk3d_title"), AutoSize = true, Font = Theme.BodySemibold(11f), ForeColor = Theme.Navy, BackColor = Theme.TealTint, Location = new Point(Theme.S(84), Theme.S(18)) });
            _pk3dMessage = new Label { AutoSize = false, AutoEllipsis = true, Font = Theme.Body(9.25f), ForeColor = Theme.Muted, BackColor = Theme.TealTint, Location = new Point(Theme.S(84), Theme.S(44)) };
            _pk3dBanner.Controls.Add(_pk3dMessage);
            _pk3dButton = new PillButton { Style = PillStyle.Navy, Radius = 12, Location = new Point(0, 0) };
            _pk3dButton.Click += (s, e) => OpenPetaKeun3D();
            _pk3dBanner.Controls.Add(_pk3dButton);
            // Applied immediately so a rebuild shows the banner in the state matching whatever
            // release was already fetched.
            ApplyPetaKeun3DBanner();
            return _pk3dBanner;
        }

        /// <summary>
        /// Sets the second banner's visibility, message and button from whether the desktop app is
        /// installed and from the fetched release.
        /// </summary>
        private void ApplyPetaKeun3DBanner()
        {
            if (_pk3dBanner == null) return;
            bool installed = PetaKeun3DLink.DesktopInstalled();
            // Shown when the app is installed or a release is known; hidden only when neither
            // holds.
            _pk3dBanner.Visible = installed || _pk3dRelease != null;

            // Release notes are appended only when the app is not installed and the release has
            // notes, joined with spaces after the base message.
            _pk3dMessage.Text = Localization.T("dashboard.pk3d_message") + (installed || _pk3dRelease?.Notes == null ? "" : " " + string.Join(" ", _pk3dRelease.Notes));
            _pk3dButton.Text = Localization.T(installed ? "dashboard.pk3d_open" : "dashboard.pk3d_download");
            // The button text changes between open and download, so its width is re-measured here;
            // LayoutBody places it afterwards.
            _pk3dButton.Size = new Size(MeasurePill(_pk3dButton) + Theme.S(16), Theme.S(44));
        }

        private void OpenPetaKeun3D()
        {
            // Installed copies are opened through their URI scheme; otherwise the release URL is
            // used, and with neither there is nothing to open.
            string target = PetaKeun3DLink.DesktopInstalled() ? "petakeun3d://buka" : _pk3dRelease?.Url;
            if (target == null) return;
            try { Browser.Open(target); }
            catch (System.ComponentModel.Win32Exception ex)
            {
                MessageBox.Show(this, ex.Message, Localization.T("dashboard.pk3d_title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Sizes every body element to one shared column width and centers the column in the
        /// viewport.
        /// </summary>
        private void LayoutBody()
        {
            // Returns while no mapper body exists, such as when the editor is shown or the fields
            // were cleared.
            if (_scroll == null || _column == null || _scroll.IsDisposed) return;
            int available = _scroll.ClientSize.Width - Theme.S(64);
            // The width is the viewport minus 64 scaled pixels, clamped between a 560 minimum and
            // MaxContentWidth; below the minimum the viewport scrolls horizontally instead.
            int width = Math.Max(Theme.S(560), Math.Min(MaxContentWidth, available));
            _column.SuspendLayout();
            // Centered, but never closer than 32 scaled pixels to the left edge.
            _column.Left = Math.Max(Theme.S(32), (_scroll.ClientSize.Width - width) / 2);

            _greetingRow.Width = width;
            _newMissionButton.Location = new Point(width - _newMissionButton.Width, Theme.S(14));

            _licenseBanner.Width = width;
            _upgradeButton.Location = new Point(width - _upgradeButton.Width - Theme.S(20), (_licenseBanner.Height - _upgradeButton.Height) / 2);
            // The message fills the space from its left edge (84) up to 16 short of the button,
            // and is never narrower than 100.
            _bannerMessage.Size = new Size(Math.Max(Theme.S(100), _upgradeButton.Left - Theme.S(84) - Theme.S(16)), Theme.S(42));

            _pk3dBanner.Width = width;
            _pk3dButton.Location = new Point(width - _pk3dButton.Width - Theme.S(20), (_pk3dBanner.Height - _pk3dButton.Height) / 2);
            _pk3dMessage.Size = new Size(Math.Max(Theme.S(100), _pk3dButton.Left - Theme.S(84) - Theme.S(16)), Theme.S(42));

            // Three cards with two gaps fill the width; only the last card drops its right margin
            // so the row ends flush.
            int statWidth = (width - Gap * 2) / 3;
            for (int i = 0; i < _statCards.Count; i++)
            {
                _statCards[i].Width = statWidth;
                _statCards[i].Margin = new Padding(0, 0, i < _statCards.Count - 1 ? Gap : 0, 0);
            }

            _missionsHeader.Width = width;
            _searchFrame.Location = new Point(width - _searchFrame.Width, Theme.S(2));

            // Fits as many columns of at least CardMinWidth as the width allows. Taking width, Gap
            // and CardMinWidth as 1240, 16 and 280: (1256)/(296) = 4 columns, each (1240 − 48)/4 =
            // 298 wide. At a width of 560 there is a single column.
            int columns = Math.Max(1, (width + Gap) / (CardMinWidth + Gap));
            int cardWidth = (width - Gap * (columns - 1)) / columns;
            // Inner grid is exactly (columns tiles + the inter-tile gaps the cards' own
            // right margins produce) wide, so its natural centering inside _column lands
            // on the same x for every row regardless of how many cards each row holds.
            _missionGrid.MaximumSize = new Size(width + Gap, 0);
            // Pinning both minimum and maximum to width + Gap makes rows wrap at exactly columns
            // cards: 4 × (298 + 16) = 1256 in the example above.
            _missionGrid.MinimumSize = new Size(width + Gap, 0);
            foreach (Control ctl in _missionGrid.Controls)
            {
                if (ctl is MissionCard card) { card.Width = cardWidth; card.Margin = new Padding(0, 0, Gap, Gap); }
                else ctl.Width = width;
            }
            _column.ResumeLayout(true);
        }

        /// <summary>
        /// Rebuilds the stat values, count label and card grid from the stored missions, newest
        /// first, applying the search box filter to the grid only.
        /// </summary>
        private void RefreshMissionList()
        {
            if (_missionGrid == null || _missionGrid.IsDisposed) return;
            _missionGrid.SuspendLayout();
            // Controls.Clear does not dispose removed controls, so old cards are disposed first;
            // the ToList copy is needed because disposing a child removes it from the collection
            // being iterated.
            foreach (var old in _missionGrid.Controls.Cast<Control>().ToList()) old.Dispose();
            _missionGrid.Controls.Clear();

            var all = _session?.User?.Id != null
                ? MissionHistoryStore.LoadAll(_session.User.Id).OrderByDescending(m => m.CreatedAt).ToList()
                : new List<MissionRecord>();

            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Totals use every mission, not the filtered list, so the stats do not change while
            // searching.
            double totalHa = all.Sum(MissionArea);
            var now = DateTime.Now;
            // Stats are filled only when the body's three cards exist.
            if (_statCards.Count == 3)
            {
                _statCards[0].Value = all.Count.ToString(inv);
                _statCards[1].Value = totalHa.ToString("F2", inv); _statCards[1].Unit = "ha";
                // Counts missions whose CreatedAt falls in the same year and month as the local
                // clock now.
                _statCards[2].Value = all.Count(m => m.CreatedAt.Year == now.Year && m.CreatedAt.Month == now.Month).ToString(inv);
                foreach (var card in _statCards) card.Invalidate();
            }
            _missionCountLabel.Text = Localization.T("dashboard.mission_count", all.Count);

            string query = _searchBox.Text.Trim();
            // Matching is a case-insensitive substring test on name or drone name, with a null
            // field treated as empty.
            var missions = string.IsNullOrEmpty(query)
                ? all
                : all.Where(m => (m.Name ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                                 || (m.DroneName ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            // No stored missions shows the empty message; missions that exist but none matching
            // shows the no-results message with the query.
            if (all.Count == 0)
                _missionGrid.Controls.Add(new EmptyState(Localization.T("dashboard.empty_title"), Localization.T("dashboard.empty_msg")) { Height = Theme.S(120) });
            else if (missions.Count == 0)
                _missionGrid.Controls.Add(new EmptyState(Localization.T("dashboard.no_results_title"), Localization.T("dashboard.no_results", query)) { Height = Theme.S(110) });
            else
                foreach (var mission in missions)
                {
                    var card = new MissionCard(mission, MissionArea(mission)) { Height = Theme.S(290) };
                    card.Click += (s, e) => ShowEditor(mission);
                    card.ContextMenuStrip = BuildMissionMenu(mission);
                    // The card raises MenuRequested with a point, and the menu opens at that point
                    // relative to the card.
                    card.MenuRequested += at => card.ContextMenuStrip.Show(card, at);
                    _missionGrid.Controls.Add(card);
                }

            _missionGrid.ResumeLayout();
            // New cards are created at default width, so the layout pass gives them the current
            // tile width.
            LayoutBody();   // re-applies the shared column width (and tile widths) for the fresh cards
        }

        private ContextMenuStrip BuildMissionMenu(MissionRecord mission)
        {
            var menu = new ContextMenuStrip { Font = Theme.Body(9.5f), ShowImageMargin = false };
            // Each action is deferred because it refreshes the list, which disposes the card whose
            // menu raised the click.
            menu.Items.Add(Localization.T("card.rename"), null, (s, e) => AfterCurrentEvent(() => RenameMission(mission)));
            menu.Items.Add(Localization.T("card.duplicate"), null, (s, e) => AfterCurrentEvent(() => DuplicateMission(mission)));
            menu.Items.Add(Localization.T("card.delete"), null, (s, e) => AfterCurrentEvent(() => DeleteMission(mission))).ForeColor = Theme.Danger;
            return menu;
        }

        private void RenameMission(MissionRecord mission)
        {
            var userId = _session?.User?.Id;
            if (userId == null) return;
            using var dialog = new RenameMissionForm(mission.Name);
            // Cancelling or keeping the same name leaves the mission untouched.
            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.NewName == mission.Name) return;
            // The record is changed in place and then written back with Upsert.
            mission.Name = dialog.NewName;
            MissionHistoryStore.Upsert(userId, mission);
            RefreshMissionList();
            // The local list is refreshed first; the remote sync runs afterwards and is not
            // awaited.
            SyncMissionsAsync();
        }

        private void DuplicateMission(MissionRecord mission)
        {
            var userId = _session?.User?.Id;
            if (userId == null) return;
            MissionHistoryStore.Duplicate(userId, mission, Localization.T("card.copy_suffix"));
            RefreshMissionList();
            SyncMissionsAsync();
        }

        private void DeleteMission(MissionRecord mission)
        {
            var userId = _session?.User?.Id;
            if (userId == null) return;
            var answer = MessageBox.Show(this, Localization.T("card.delete_confirm", mission.Name),
                Localization.T("card.delete_title"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (answer != DialogResult.Yes) return;
            MissionHistoryStore.Delete(userId, mission.Id);
            RefreshMissionList();
            SyncMissionsAsync();
        }

        /// <summary>
        /// Returns the survey polygon's area in hectares: square meters from the planar projection
        /// divided by 10,000. For example, a 200 m by 100 m rectangle gives 20,000 m² and 2.00 ha.
        /// </summary>
        private static double MissionArea(MissionRecord mission)
        {
            // Wpml missions, a missing polygon, and polygons with fewer than three points all
            // count as zero area.
            if (mission.MissionType == "Wpml" || mission.SurveyPolygon == null || mission.SurveyPolygon.Count < 3) return 0;
            var surveyPts = mission.SurveyPolygon.Select(p => new GeoPoint(p.Lat, p.Lng)).ToList();
            return GeoMath.PolygonAreaSquareMeters(GeoMath.ToPlanar(surveyPts).Planar) / 10000.0;
        }

        private enum AppTab { Mapper }
    }
}
