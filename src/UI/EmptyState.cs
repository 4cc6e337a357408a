/*
 * Paints a placeholder card with a centred title and message, drawing everything in OnPaint from
 * the two constructor strings.
 */
namespace BravoMex;

internal class EmptyState : Control
{
    private readonly string _title;
    private readonly string _message;

    public EmptyState(string title, string message)
    {
        _title = title;
        _message = message;
        AccessibleName = title + ". " + message;
        // Double-buffered user painting lets OnPaint draw the whole surface without flicker.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clearing to the parent's background blends in the area outside the card's rounded
        // corners.
        g.Clear(Parent?.BackColor ?? Theme.Bg);
        Theme.PaintCard(g, ClientRectangle, Theme.S(18), Theme.Surface, Theme.LineStrong);
        using var titleFont = Theme.BodySemibold(11);
        using var msgFont = Theme.Body(9.5f);
        // The title ends Theme.S(2) above centre and the message starts Theme.S(2) below it, so
        // the pair straddles the middle.
        TextRenderer.DrawText(g, _title, titleFont, new Rectangle(0, Height / 2 - Theme.S(26), Width, Theme.S(24)), Theme.Navy, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, _message, msgFont, new Rectangle(Theme.S(24), Height / 2 + Theme.S(2), Width - Theme.S(48), Theme.S(40)), Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }
}
