/*
 * Paints a metric card with a small caption, a large value and an optional unit placed after the
 * value. The properties have no change handling, so new values show on the next paint. OnPaint
 * also rebuilds AccessibleName from them on each paint.
 */
namespace BravoMex;

internal class StatCard : Control
{
    public string? Caption { get; set; }
    public string Value { get; set; } = "—";
    public string? Unit { get; set; }

    public StatCard()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // For example, Caption "Speed", Value "12" and Unit "km" give "Speed: 12 km", and an empty
        // Unit adds no trailing space.
        AccessibleName = Caption + ": " + Value + (string.IsNullOrEmpty(Unit) ? "" : " " + Unit);

        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Bg);
        Theme.PaintCard(g, ClientRectangle, Theme.S(18), Theme.Surface, Theme.Line);
        using var cap = Theme.Mono(8.5f);
        using var big = Theme.Display(22);
        using var unitF = Theme.Body(11);
        TextRenderer.DrawText(g, Caption!, cap, new Point(Theme.S(20), Theme.S(18)), Theme.Muted, TextFormatFlags.NoPadding);
        var y = Theme.S(40);
        TextRenderer.DrawText(g, Value, big, new Point(Theme.S(18), y), Theme.Navy, TextFormatFlags.NoPadding);
        if (!string.IsNullOrEmpty(Unit))
        {
            var w = TextRenderer.MeasureText(g, Value, big, Size.Empty, TextFormatFlags.NoPadding).Width;
            var h = TextRenderer.MeasureText(g, Value, big, Size.Empty, TextFormatFlags.NoPadding).Height;
            var uh = TextRenderer.MeasureText(g, Unit, unitF, Size.Empty, TextFormatFlags.NoPadding).Height;
            // The unit starts S(6) right of the measured value width. Its bottom sits S(3) above
            // the value's bottom: y plus value height minus unit height minus S(3).
            TextRenderer.DrawText(g, Unit, unitF, new Point(Theme.S(18) + w + Theme.S(6), y + h - uh - Theme.S(3)), Theme.Muted, TextFormatFlags.NoPadding);
        }
    }
}
