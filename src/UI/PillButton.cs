/*
 * A Button that paints itself entirely. OnPaint fills a rounded card in the colours Colors picks
 * for Style and hover state, and dims them when the button is disabled. It then centres an image
 * or named icon together with the text, and adds a teal ring when the button has focus and cues
 * are shown. Mouse and enabled changes update state and invalidate, so the next paint reflects
 * them.
 */
namespace BravoMex;

/// <summary>Rounded pill button in one of the <see cref="PillStyle"/> looks, with an optional icon or image.</summary>
public class PillButton : Button
{
    public PillStyle Style { get; set; } = PillStyle.Coral;
    public int Radius { get; set; } = 12;
    public string? IconName { get; set; }
    private bool _hover;

    public PillButton()
    {
        // UserPaint with double buffering makes OnPaint draw every pixel, with no system button
        // drawn underneath.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        Font = Theme.BodySemibold(9.5f);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    /// <summary>
    /// Each style returns fill, border and text colours. Any style not listed gets the light
    /// surface look with a strong border.
    /// </summary>
    private (Color Fill, Color Border, Color Fore) Colors()
    {
        return Style switch
        {
            PillStyle.Coral => (_hover ? ControlPaint.Dark(Theme.Coral, 0.05f) : Theme.Coral, Color.Transparent, Theme.CoralInk),
            PillStyle.Navy => (_hover ? Theme.NavyHover : Theme.Navy, Color.Transparent, Theme.Bg),
            PillStyle.Outline => (_hover ? Theme.SurfaceAlt : Theme.Surface, Theme.Navy, Theme.Navy),
            PillStyle.Danger => (_hover ? ControlPaint.Dark(Theme.Danger, 0.05f) : Theme.Danger, Color.Transparent, Color.White),
            PillStyle.OnNavy => (_hover ? Theme.NavyLine : Theme.NavyHover, Color.Transparent, Theme.Bg),
            _ => (_hover ? Theme.SurfaceAlt : Theme.Surface, Theme.LineStrong, Theme.Navy),
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clearing with the parent's colour makes the corners outside the rounded shape match the
        // surrounding background.
        g.Clear(Parent?.BackColor ?? Theme.Bg);
        var (fill, border, fore) = Colors();
        if (!Enabled)
        {
            // Alpha 120 on the fill and 150 on the text fade a disabled button.
            fill = Color.FromArgb(120, fill);
            fore = Color.FromArgb(150, fore);
        }
        Theme.PaintCard(g, ClientRectangle, Theme.S(Radius), fill, border, Theme.S(1.2f));

        var textSize = TextRenderer.MeasureText(g, Text, Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        // An assigned Image takes precedence over IconName and uses its own pixel width. A named
        // icon gets a scaled 18, and no glyph means no gap.
        int glyph = Image != null ? Image.Width : string.IsNullOrEmpty(IconName) ? 0 : Theme.S(18);
        int gap = glyph > 0 && Text.Length > 0 ? Theme.S(8) : 0;
        // Centres glyph, gap and text as one block; e.g. width 120, glyph 18, gap 8 and text 50
        // give x = 22.
        int x = (Width - glyph - gap - textSize.Width) / 2;
        if (Image != null) g.DrawImage(Image, x, (Height - Image.Height) / 2, Image.Width, Image.Height);
        else if (glyph > 0) Icons.Draw(g, IconName!, new RectangleF(x, (Height - glyph) / 2f, glyph, glyph), fore, 1.8f);
        TextRenderer.DrawText(g, Text, Font, new Point(x + glyph + gap, (Height - textSize.Height) / 2), fore, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);

        if (Focused && ShowFocusCues)
        {
            using var pen = new Pen(Theme.Teal, Theme.S(2f));
            // The focus ring is inset by one pixel so its stroke stays inside the client area.
            using var path = Theme.RoundedRect(new RectangleF(1, 1, Width - 3, Height - 3), Theme.S(Radius));
            g.DrawPath(pen, path);
        }
    }
}
