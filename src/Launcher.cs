/*
 * Loads image files from an Assets folder beside the executable and caches them by file name, so
 * painting code can draw them scaled to fit a box, optionally faded. It also defines a fixed-size
 * sign-in window with a painted brand panel on the left and a centred card on the right holding a
 * Google button and a status label. Clicking the button checks the stored credentials, awaits the
 * Google sign-in call and keeps the returned session. On success the form closes with an OK
 * result; on failure it shows the error and re-enables the button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BravoMex
{
    /// <summary>
    /// Loads image assets from the Assets folder next to the executable.
    /// Shared images are cached per file name.
    /// </summary>
    public static class AppAssets
    {
        /// <summary>
        /// Maps file name to loaded image. A failed load is stored as null too, so a missing file
        /// is not looked up again on later paints. Access is guarded by locking this dictionary.
        /// </summary>
        private static readonly Dictionary<string, Image> s_shared = new Dictionary<string, Image>();

        public static Image LoadImage(string fileName)
        {
            try
            {
                // Returns null when the file is missing or when opening or decoding throws, so
                // callers must check for null.
                string path = Path.Combine(AppContext.BaseDirectory, "Assets", fileName);
                if (!File.Exists(path)) return null;
                // The decoded image is copied into a new Bitmap so the stream and the intermediate
                // image can be disposed. Image.FromStream needs its stream kept open for the
                // image's lifetime, and the copy avoids that and releases the file.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                using (Image raw = Image.FromStream(fs))
                    return new Bitmap(raw);
            }
            catch { return null; }
        }

        /// <summary>Shared, cached image (not owned by the caller / not disposed per use).</summary>
        public static Image Shared(string fileName)
        {
            // The load runs inside the lock, so concurrent first requests for a name wait for the
            // same load and do not decode the file twice.
            lock (s_shared)
            {
                if (!s_shared.TryGetValue(fileName, out Image img))
                {
                    img = LoadImage(fileName);
                    s_shared[fileName] = img;
                }
                return img;
            }
        }

        /// <summary>Draws the image scaled to fit inside <paramref name="box"/> with an optional opacity.</summary>
        public static RectangleF Draw(Graphics g, string fileName, RectangleF box, float opacity = 1f, bool center = false)
        {
            Image img = Shared(fileName);
            if (img == null) return RectangleF.Empty;
            // Uniform scale that fits both sides. Example: a 200x100 box and a 400x100 image give
            // min(0.5, 1) = 0.5, so the image is drawn 200x50.
            float scale = Math.Min(box.Width / img.Width, box.Height / img.Height);
            float w = img.Width * scale, h = img.Height * scale;
            // The image is always centred vertically, but centred horizontally only when center is
            // set; otherwise it is left-aligned. In the example above the top sits 25 units below
            // box.Y.
            RectangleF target = new RectangleF(center ? box.X + (box.Width - w) / 2f : box.X, box.Y + (box.Height - h) / 2f, w, h);
            // The graphics state is saved here and restored below so the quality settings do not
            // carry over to the caller's later drawing.
            GraphicsState state = g.Save();
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            if (opacity < 1f)
            {
                using (var attrs = new ImageAttributes())
                {
                    // A new ColorMatrix starts as the identity, so setting only Matrix33
                    // multiplies alpha by opacity and leaves the colours unchanged.
                    attrs.SetColorMatrix(new ColorMatrix { Matrix33 = opacity });
                    // This overload takes an integer rectangle, so the target is rounded. The
                    // faded path can therefore land up to half a unit away from the opaque path.
                    g.DrawImage(img, Rectangle.Round(target), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, attrs);
                }
            }
            else g.DrawImage(img, target);
            g.Restore(state);
            // Returns the rectangle actually covered, or RectangleF.Empty when the image could not
            // be loaded, so callers can lay things out around the drawing.
            return target;
        }

        /// <summary>Loads the bundled application icon (also used as the window icon).</summary>
        public static Icon LoadAppIcon()
        {
            try
            {
                string path = Path.Combine(AppContext.BaseDirectory, "Assets", "app-icon.ico");
                // Gives null when the icon file is absent or cannot be read, and the form then
                // keeps its default icon.
                return File.Exists(path) ? new Icon(path) : null;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Branded Google sign-in gate: navy brand show-case on the left, a clean
    /// white sign-in card on the right. Returns a <see cref="SupabaseSession"/>
    /// once the user authenticates.
    /// </summary>
    public class AuthGateForm : Form
    {
        /// <summary>
        /// Assigned only after the sign-in call returns, just before DialogResult is set to OK.
        /// Callers should read it only after an OK result.
        /// </summary>
        public SupabaseSession Session { get; private set; }
        private readonly PillButton _googleButton = new PillButton { Style = PillStyle.Ghost };
        private readonly Label _statusLabel = new Label();

        public AuthGateForm()
        {
            Text = "SKYLINE SURVEYS MAPPER";
            ClientSize = new Size(Theme.S(980), Theme.S(620));
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            DoubleBuffered = true;
            Icon = AppAssets.LoadAppIcon();
            BackColor = Theme.Bg;
            Font = Theme.Body(9.5f);

            // The brand panel takes a fixed-width strip on the left, and the sign-in panel starts
            // at that same offset and fills the remaining width.
            Control brand = BuildBrandPanel();
            brand.SetBounds(0, 0, Theme.S(440), ClientSize.Height);
            Controls.Add(brand);

            Control signIn = BuildSignInPanel();
            signIn.SetBounds(Theme.S(440), 0, ClientSize.Width - Theme.S(440), ClientSize.Height);
            Controls.Add(signIn);
        }

        private Control BuildBrandPanel()
        {
            var panel = new Panel { BackColor = Theme.Navy };
            // Everything on this panel is painted in this handler on every repaint. Fonts and
            // brushes are created and disposed within each pass.
            panel.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Icons.DrawWordmark(g, new RectangleF(Theme.S(44), Theme.S(30), Theme.S(120), Theme.S(72)));

                // Survey-plot illustration.
                DrawSurveyIllustration(g, new RectangleF(Theme.S(44), Theme.S(118), panel.Width - Theme.S(88), Theme.S(200)));

                using (Font tagFont = Theme.DisplayBold(17f))
                    TextRenderer.DrawText(g,
                        Localization.T("login.tagline"),
                        tagFont, new Rectangle(Theme.S(44), Theme.S(346), panel.Width - Theme.S(88), Theme.S(60)), Theme.Bg,
                        TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

                using (Font f = Theme.Body(10f))
                {
                    int y = Theme.S(426);
                    // Draws three feature rows using the keys login.feature_1 to login.feature_3,
                    // each moved down by a fixed step.
                    for (int i = 1; i <= 3; i++)
                    {
                        var checkBox = new Rectangle(Theme.S(44), y + Theme.S(1), Theme.S(20), Theme.S(20));
                        using (var fill = new SolidBrush(Theme.Teal)) g.FillEllipse(fill, checkBox);
                        Icons.Draw(g, "check", new RectangleF(checkBox.X + Theme.S(4), checkBox.Y + Theme.S(4), Theme.S(12), Theme.S(12)), Theme.CoralInk, 2.6f);
                        TextRenderer.DrawText(g, Localization.T("login.feature_" + i),
                            f, new Rectangle(Theme.S(76), y, panel.Width - Theme.S(120), Theme.S(24)), Theme.NavyMuted,
                            TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                        y += Theme.S(36);
                    }
                }
            };
            return panel;
        }

        private static void DrawSurveyIllustration(Graphics g, RectangleF box)
        {
            // Maps fractions of the box to points, so (0,0) is its top-left corner and (1,1) its
            // bottom-right.
            PointF P(float x, float y) => new PointF(box.X + box.Width * x, box.Y + box.Height * y);

            // Subtle framed card backdrop for depth.
            Theme.PaintCard(g, Rectangle.Round(box), Theme.S(18), Theme.NavyHover, Theme.NavyLine, 1f);

            // Survey boundary polygon with its translucent fill.
            PointF boundaryA = P(0.16f, 0.22f), boundaryB = P(0.80f, 0.12f), boundaryC = P(0.86f, 0.80f), boundaryD = P(0.20f, 0.88f);
            using (var poly = new GraphicsPath())
            {
                poly.AddPolygon(new[] { boundaryA, boundaryB, boundaryC, boundaryD });
                using (var fill = new SolidBrush(Color.FromArgb(60, Theme.Teal))) g.FillPath(fill, poly);
                using (var pen = new Pen(Theme.Teal, Theme.S(2.5f)) { LineJoin = LineJoin.Round }) g.DrawPath(pen, poly);
            }

            // Serpentine flight path of coral waypoints inside the boundary.
            const int waypointCount = 7;
            // Two points per pass, one on each edge of the boundary, giving 14 points in all.
            var waypoints = new PointF[waypointCount * 2];
            for (int i = 0; i < waypointCount; i++)
            {
                // Spreads the passes from 8% to 92% along the edges. Example: i=0 gives t=0.08,
                // i=3 gives t=0.5 and i=6 gives t=0.92.
                float t = 0.08f + 0.84f * i / (waypointCount - 1f);
                // "left" lies on edge A→B nudged down and "right" lies on edge D→C nudged up, so
                // both stay inside the polygon.
                PointF left = new PointF(boundaryA.X + (boundaryB.X - boundaryA.X) * t, boundaryA.Y + (boundaryB.Y - boundaryA.Y) * t + Theme.S(10));
                PointF right = new PointF(boundaryD.X + (boundaryC.X - boundaryD.X) * t, boundaryD.Y + (boundaryC.Y - boundaryD.Y) * t - Theme.S(10));
                // Swapping the order of each pair on alternate passes makes the line run along an
                // edge to the next pass and then back across, giving the zig-zag. Even passes
                // start on the D→C side.
                waypoints[i * 2] = i % 2 == 0 ? right : left;
                waypoints[i * 2 + 1] = i % 2 == 0 ? left : right;
            }
            using (var pen = new Pen(Theme.Coral, Theme.S(2f)) { LineJoin = LineJoin.Round }) g.DrawLines(pen, waypoints);
            using (var dot = new SolidBrush(Theme.Bg))
            using (var ring = new Pen(Theme.Coral, Theme.S(1.6f)))
                foreach (var wp in waypoints)
                {
                    g.FillEllipse(dot, wp.X - Theme.S(3f), wp.Y - Theme.S(3f), Theme.S(6f), Theme.S(6f));
                    g.DrawEllipse(ring, wp.X - Theme.S(3f), wp.Y - Theme.S(3f), Theme.S(6f), Theme.S(6f));
                }

            // Base marker below the first waypoint.
            using (var marker = new SolidBrush(Theme.Bg)) g.FillEllipse(marker, waypoints[0].X - Theme.S(7f), waypoints[0].Y + Theme.S(6f), Theme.S(14f), Theme.S(14f));
        }

        private Control BuildSignInPanel()
        {
            var panel = new Panel { BackColor = Theme.Bg };
            int cardWidth = Theme.S(400);
            var card = new Panel { Size = new Size(cardWidth, Theme.S(320)), BackColor = Theme.Surface };
            // Clearing to the page colour first makes the area outside the rounded card match the
            // surrounding panel.
            card.Paint += (s, e) =>
            {
                e.Graphics.Clear(Theme.Bg);
                Theme.PaintCard(e.Graphics, card.ClientRectangle, Theme.S(22), Theme.Surface, Theme.Line, 1f);
            };
            panel.Controls.Add(card);
            // The card is positioned only in this handler, so it depends on the constructor's
            // SetBounds call resizing the panel after the handler is attached.
            panel.Resize += (s, e) =>
            {
                card.Location = new Point((panel.Width - card.Width) / 2, (panel.Height - card.Height) / 2);
            };

            int inset = Theme.S(36);
            // All labels and the button share this width, leaving an equal inset on both sides of
            // the card.
            int innerWidth = cardWidth - inset * 2;
            card.Controls.Add(new Label
            {
                Text = Localization.T("login.subtitle"),
                AutoSize = true, Location = new Point(inset, Theme.S(36)),
                Font = Theme.Mono(8.5f), ForeColor = Theme.TealText, BackColor = Theme.Surface
            });
            card.Controls.Add(new Label
            {
                Text = Localization.T("login.title"), AutoSize = false, Size = new Size(innerWidth, Theme.S(40)), Location = new Point(inset, Theme.S(58)),
                Font = Theme.DisplayBold(20f), ForeColor = Theme.Navy, BackColor = Theme.Surface, UseMnemonic = false
            });
            card.Controls.Add(new Label
            {
                Text = Localization.T("login.lead"), AutoSize = false, Size = new Size(innerWidth, Theme.S(44)), Location = new Point(inset, Theme.S(102)),
                Font = Theme.Body(9.75f), ForeColor = Theme.Muted, BackColor = Theme.Surface
            });

            _googleButton.Text = Localization.T("login.google");
            _googleButton.SetBounds(inset, Theme.S(170), innerWidth, Theme.S(52));
            _googleButton.Font = Theme.BodySemibold(10.5f);
            _googleButton.Radius = 12;
            _googleButton.Image = CreateGoogleIcon(Theme.S(22));
            // The lambda awaits SignInAsync, which catches its own exceptions, so errors do not
            // escape the click handler.
            _googleButton.Click += async (s, e) => await SignInAsync();
            card.Controls.Add(_googleButton);

            _statusLabel.AutoSize = false;
            _statusLabel.Size = new Size(innerWidth, Theme.S(48));
            _statusLabel.Location = new Point(inset, Theme.S(236));
            _statusLabel.TextAlign = ContentAlignment.TopCenter;
            _statusLabel.Font = Theme.Body(9f);
            _statusLabel.ForeColor = Theme.Muted;
            _statusLabel.BackColor = Theme.Surface;
            card.Controls.Add(_statusLabel);

            return panel;
        }

        private async Task SignInAsync()
        {
            // The configuration is checked before the button is disabled, so the early return
            // leaves the UI unchanged.
            SupabaseCredentials creds = SupabaseCredentials.Load();
            if (!creds.IsConfigured)
            {
                MessageBox.Show(this, Localization.T("login.not_configured"), Localization.T("login.not_configured_title"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The button is disabled while the sign-in is awaited so repeated clicks cannot start
            // a second sign-in. The finally block turns it back on on every exit.
            _googleButton.Enabled = false;
            _statusLabel.Text = Localization.T("login.opening_browser");
            try
            {
                // After the await, the code continues on the UI thread, so the form and its
                // controls can be touched directly.
                Session = await SupabaseAuthClient.SignInWithGoogleAsync(creds);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (SupabaseAuthException ex)
            {
                // Auth errors show their own message, while other exceptions below are wrapped in
                // the generic localized text.
                _statusLabel.Text = "";
                MessageBox.Show(this, ex.Message, Localization.T("login.failed_title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                _statusLabel.Text = "";
                MessageBox.Show(this, Localization.T("login.failed_generic", ex.Message), Localization.T("common.error"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _googleButton.Enabled = true;
            }
        }

        /// <summary>Multicolour Google "G" glyph drawn as a vector (no artwork asset needed).</summary>
        private static Bitmap CreateGoogleIcon(int size)
        {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The box is inset by one pixel so the anti-aliased edge of the circle is not
                // clipped by the bitmap border.
                Rectangle box = new Rectangle(1, 1, size - 2, size - 2);
                // GDI+ angles run clockwise from the positive x-axis. The four slices cover
                // -10..90, 90..180, 180..240 and 240..350, and 350 equals -10, so together they
                // make a full circle.
                using (var blue = new SolidBrush(Color.FromArgb(66, 133, 244))) g.FillPie(blue, box, -10f, 100f);
                using (var green = new SolidBrush(Color.FromArgb(52, 168, 83))) g.FillPie(green, box, 90f, 90f);
                using (var yellow = new SolidBrush(Color.FromArgb(251, 188, 5))) g.FillPie(yellow, box, 180f, 60f);
                using (var red = new SolidBrush(Color.FromArgb(234, 67, 53))) g.FillPie(red, box, 240f, 110f);

                // Cut out the inner circle and draw the "G" bar on the right.
                RectangleF hole = new RectangleF(size * 0.26f, size * 0.26f, size * 0.48f, size * 0.48f);
                using (var punch = new SolidBrush(Color.White)) g.FillEllipse(punch, hole);
                using (var fill = new SolidBrush(Color.FromArgb(66, 133, 244)))
                {
                    // The bar runs from the centre to 92% of the width and from 42% to 58% of the
                    // height, so it is centred vertically.
                    g.FillRectangle(fill, size * 0.50f, size * 0.42f, size * 0.42f, size * 0.16f);
                }
            }
            // The caller owns the returned bitmap. Here it is assigned to the button's Image.
            return bmp;
        }
    }
}
