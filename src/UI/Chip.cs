/*
 * Paints a small rounded label. It first clears to the parent's background, or Navy if there is no
 * parent, so the corners outside the card blend in. It then draws a Fill card with a transparent
 * border and centred Fore text.
 */
namespace BravoMex;

internal class Chip : Control
{
    public Color Fill { get; set; } = Theme.Bg;
    public Color Fore { get; set; } = Theme.Navy;

    public Chip()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? Theme.Navy);
        Theme.PaintCard(e.Graphics, ClientRectangle, Theme.S(6), Fill, Color.Transparent);
        using var font = Theme.Mono(8.5f);
        TextRenderer.DrawText(e.Graphics, Text, font, ClientRectangle, Fore, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }
}
