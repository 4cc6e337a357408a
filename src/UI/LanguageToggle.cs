/*
 * Two-option switch drawn as a rounded track with a light pill over the chosen half. The choice is
 * the _english flag: false means the left label, true the right. A click on either half or the
 * Left and Right arrow keys go through Pick, which repaints and raises LanguagePicked with the new
 * flag. Focus changes repaint so the teal focus border appears or clears.
 */
using System.Windows.Forms;

namespace BravoMex;

internal class LanguageToggle : Control
{
    public event Action<bool>? LanguagePicked;
    private readonly string _left;
    private readonly string _right;
    private bool _english;

    public LanguageToggle(string left, string right, bool english)
    {
        _left = left; _right = right; _english = english;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        Size = new Size(Theme.S(96), Theme.S(32));
        AccessibleName = left + " / " + right;
    }

    private void Pick(bool english)
    {
        // Picking the current side again neither repaints nor raises the event.
        if (english == _english) return;
        _english = english;
        Invalidate();
        LanguagePicked?.Invoke(english);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Clicks at or right of the midpoint pick the right option; for example, at width 96, X of
        // 48 and above picks right.
        Pick(e.X >= Width / 2);
        base.OnMouseDown(e);
    }

    /// <summary>
    /// Arrow keys are otherwise handled as focus navigation and never reach OnKeyDown, so claiming
    /// them here lets them switch the option.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Left or Keys.Right || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Left) Pick(false);
        else if (e.KeyCode == Keys.Right) Pick(true);
        base.OnKeyDown(e);
    }

    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Navy);
        Theme.PaintCard(g, ClientRectangle, Height / 2f, Theme.NavyHover, Focused ? Theme.Teal : Color.Transparent, Theme.S(1.5f));
        var half = Width / 2;
        // The pill starts S(3) in from the left edge for the left option, or at the midpoint for
        // the right one, and is half minus S(3) wide.
        var pill = new Rectangle(_english ? half : Theme.S(3), Theme.S(3), half - Theme.S(3), Height - Theme.S(6));
        Theme.PaintCard(g, pill, pill.Height / 2f, Theme.Bg, Color.Transparent);
        using var font = Theme.Mono(8.5f);
        TextRenderer.DrawText(g, _left, font, new Rectangle(0, 0, half, Height), _english ? Theme.NavyMuted : Theme.Navy, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, _right, font, new Rectangle(half, 0, half, Height), _english ? Theme.Navy : Theme.NavyMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}
