/*
 * Draws a navigation tab with an icon, a label and, when selected, an accent underline. The
 * constructor fixes the size from the measured label width. The mouse enter and leave handlers
 * toggle a hover flag and repaint. OnPaint reads Selected and that flag to pick the fill, the icon
 * opacity and the text colour.
 */
using System.Drawing.Drawing2D;

namespace BravoMex;

internal class AppTabButton : Control
{
    /// <summary>
    /// The setter does not call Invalidate, so a change shows on the next paint.
    /// </summary>
    public bool Selected { get; set; }
    /// <summary>
    /// Set and cleared by the mouse enter and leave overrides, each followed by Invalidate so the
    /// hover fill appears or disappears at once.
    /// </summary>
    private bool _hover;
    private readonly Color _accent;
    private readonly string _icon;
    public AppTabButton(string text, Color accent, string icon)
    {
        Text = text;
        _accent = accent;
        _icon = icon;
        Font = Theme.Mono(9.5f);
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Theme.Navy;
        var textW = TextRenderer.MeasureText(text, Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
        // Width adds the left margin, the S(24) icon, the S(10) gap, the measured label width and
        // the right margin. For example, a label measuring 60 gives S(16)+S(24)+S(10)+60+S(18).
        Size = new Size(Theme.S(16) + Theme.S(24) + Theme.S(10) + textW + Theme.S(18), Theme.S(40));
        AccessibleRole = AccessibleRole.PageTab;
        AccessibleName = text;
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Theme.Navy);
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        if (Selected || _hover)
        {
            // Selected gets the full NavyHover fill, while hover alone gets the same colour at
            // alpha 40 of 255 as a faint highlight.
            using var fill = new SolidBrush(Selected ? Theme.NavyHover : Color.FromArgb(40, Theme.NavyHover));
            using var path = Theme.RoundedRect(r, Theme.S(10));
            g.FillPath(fill, path);
        }
        // The icon box is an S(24) square centred vertically, so with Height S(40) its top is
        // (S(40)-S(24))/2.
        var iconR = new Rectangle(Theme.S(12), (Height - Theme.S(24)) / 2, Theme.S(24), Theme.S(24));
        AppAssets.Draw(g, "tab-" + _icon + ".png", iconR, Selected || _hover ? 1f : .6f, true);
        var textR = new Rectangle(iconR.Right + Theme.S(10), 0, Width - iconR.Right - Theme.S(10), Height);
        TextRenderer.DrawText(g, Text, Font, textR, Selected ? Theme.Bg : Theme.NavyMuted, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        // The underline is S(3) tall on the bottom edge, inset S(12) on both sides.
        if (Selected) { using var accent = new SolidBrush(_accent); g.FillRectangle(accent, Theme.S(12), Height - Theme.S(3), Width - Theme.S(24), Theme.S(3)); }
    }
}
