/*
 * Custom WinForms controls that paint themselves entirely in OnPaint from Theme colors and fonts,
 * and repaint through Invalidate when hover, focus, selection or step state changes.
 * SegmentControl owns its selection and raises SelectedIndexChanged itself. StepperControl only
 * requests a 1-based step through StepClicked and shows whatever Current its owner sets. Both
 * strips take focus and respond to Left and Right. Each paint clears to the parent's background,
 * or to Navy for RailButton, before drawing.
 */
using System.Drawing.Drawing2D;

namespace BravoMex;

// Card-style nav button with Action, Drone and Preset layouts; selected cards get a navy fill or a teal ring.
internal class CardButton : Button
{
    /// <summary>
    /// Picks the OnPaint layout: Action draws an icon tile with title and subtitle, Drone draws a
    /// fixed drone icon with a wrapping title, and any other value draws the title over the
    /// subtitle.
    /// </summary>
    public CardVariant Variant { get; set; }
    /// <summary>
    /// Used only by the Action layout.
    /// </summary>
    public string IconName { get; set; }
    public string Title { get; set; }
    public string Subtitle { get; set; }
    public bool Selected { get; set; }
    /// <summary>
    /// Set between MouseEnter and MouseLeave; only unselected cards show it, as a SurfaceAlt fill.
    /// </summary>
    private bool _hover;

    public CardButton()
    {
        // OnPaint never calls base.OnPaint, so this class draws the whole card.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        // The card's words come from Title and Subtitle, not from Text.
        Text = "";
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Refreshed on every paint so the accessible name follows Title after it changes.
        AccessibleName = Title;
        var g = e.Graphics;
        // Pixels the card does not cover keep the parent's background.
        g.Clear(Parent?.BackColor ?? Theme.Surface);
        Color fill, border, titleColor, subColor;
        float borderWidth = Theme.S(1f);
        // Checked in order: a selected Preset card is solid Navy with no visible border; any other
        // selected card gets a teal tint and a thicker teal border; unselected cards are white, or
        // SurfaceAlt while hovered.
        if (Variant == CardVariant.Preset && Selected)
        {
            fill = Theme.Navy; border = Color.Transparent; titleColor = Theme.Bg; subColor = Theme.NavyMuted;
        }
        else if (Selected)
        {
            fill = Theme.TealTint; border = Theme.Teal; titleColor = Theme.Navy; subColor = Theme.Muted; borderWidth = Theme.S(1.5f);
        }
        else
        {
            fill = _hover ? Theme.SurfaceAlt : Color.White; border = Theme.Line; titleColor = Theme.Navy; subColor = Theme.Muted;
        }
        Theme.PaintCard(g, ClientRectangle, Theme.S(12), fill, border, borderWidth);

        // Action titles use a larger size; both fonts are disposed when the paint ends.
        using var titleFont = Theme.BodySemibold(Variant == CardVariant.Action ? 10.5f : 9.5f);
        using var subFont = Theme.Body(8.5f);
        switch (Variant)
        {
            case CardVariant.Action:
            {
                // The icon tile is centered vertically at the left; the title sits just above the
                // vertical middle and the subtitle just below it, and both are ellipsized.
                var iconRect = new Rectangle(Theme.S(14), (Height - Theme.S(40)) / 2, Theme.S(40), Theme.S(40));
                // A selected tile turns Navy and its icon switches to Bg so it stays visible.
                Theme.PaintCard(g, iconRect, Theme.S(10), Selected ? Theme.Navy : Theme.SurfaceAlt);
                Icons.Draw(g, IconName, new RectangleF(iconRect.X + Theme.S(10), iconRect.Y + Theme.S(10), Theme.S(20), Theme.S(20)), Selected ? Theme.Bg : Theme.Navy, 1.8f, Theme.Coral);
                TextRenderer.DrawText(g, Title, titleFont,
                    new Rectangle(Theme.S(66), Height / 2 - Theme.S(20), Width - Theme.S(76), Theme.S(20)), titleColor,
                    TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(g, Subtitle, subFont,
                    new Rectangle(Theme.S(66), Height / 2 + Theme.S(2), Width - Theme.S(76), Theme.S(20)), subColor,
                    TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                break;
            }
            case CardVariant.Drone:
            {
                // No subtitle is drawn here: the title may wrap across the full card height and is
                // centered vertically.
                Icons.Draw(g, "drone", new RectangleF(Theme.S(12), (Height - Theme.S(24)) / 2f, Theme.S(24), Theme.S(24)), Selected ? Theme.TealText : Theme.Navy);
                TextRenderer.DrawText(g, Title, titleFont,
                    new Rectangle(Theme.S(44), 0, Width - Theme.S(50), Height), titleColor,
                    TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.VerticalCenter);
                break;
            }
            default:
            {
                TextRenderer.DrawText(g, Title, titleFont,
                    new Rectangle(Theme.S(12), Theme.S(10), Width - Theme.S(20), Theme.S(20)), titleColor,
                    TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(g, Subtitle, subFont,
                    new Rectangle(Theme.S(12), Theme.S(31), Width - Theme.S(16), Theme.S(18)), subColor,
                    TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                break;
            }
        }

        // An inset teal focus ring, shown only when Windows displays focus cues.
        if (Focused && ShowFocusCues)
        {
            using var pen = new Pen(Theme.Teal, Theme.S(2f));
            using var path = Theme.RoundedRect(new RectangleF(Theme.S(1), Theme.S(1), Width - Theme.S(3), Height - Theme.S(3)), Theme.S(12));
            g.DrawPath(pen, path);
        }
    }
}

// Equal-width tab strip; the selected segment is drawn as a white card.
internal class SegmentControl : Control
{
    private (string Title, string Sub)[] _items = Array.Empty<(string, string)>();
    /// <summary>
    /// Clamped into the item range by SetItems and by the setter; with no items it is 0.
    /// </summary>
    private int _selectedIndex;
    public event EventHandler? SelectedIndexChanged;

    public SegmentControl()
    {
        // Selectable plus TabStop let the strip take focus, which the arrow keys and the teal
        // border rely on.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Clamps the requested index, so 5 with three items becomes 2. Unlike the setter, it raises
    /// SelectedIndexChanged even when the index is unchanged, unless raiseEvent is false.
    /// </summary>
    public void SetItems((string Title, string Sub)[] items, int selected = 0, bool raiseEvent = true)
    {
        // Null counts as no items.
        _items = items ?? Array.Empty<(string, string)>();
        _selectedIndex = Math.Max(0, Math.Min(_items.Length - 1, selected));
        Invalidate();
        if (raiseEvent) SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
    }

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // Stepping past either end is a no-op: at index 0, SelectedIndex-- asks for -1, which
            // clamps back to 0, equals the current value and returns with no event.
            int v = Math.Max(0, Math.Min(_items.Length - 1, value));
            if (v == _selectedIndex) return;
            _selectedIndex = v;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private Rectangle SegmentRect(int i)
    {
        // Integer division shares the inner width equally, so 301 over 3 items gives 100 each with
        // one pixel spare; Math.Max avoids dividing by zero when there are no items.
        int w = (Width - Theme.S(8)) / Math.Max(1, _items.Length);
        return new Rectangle(Theme.S(4) + i * w, Theme.S(4), w, Height - Theme.S(8));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        // Segments sit side by side without overlap, so at most one matches; a click in the
        // padding changes nothing.
        for (int i = 0; i < _items.Length; i++)
            if (SegmentRect(i).Contains(e.Location)) SelectedIndex = i;
        base.OnMouseDown(e);
    }

    /// <summary>
    /// Without this, Left and Right would move focus instead of reaching OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Left or Keys.Right || base.IsInputKey(keyData);
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Left) { SelectedIndex--; e.Handled = true; }
        else if (e.KeyCode == Keys.Right) { SelectedIndex++; e.Handled = true; }
        base.OnKeyDown(e);
    }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Surface);
        Theme.PaintCard(g, ClientRectangle, Theme.S(12), Theme.SurfaceAlt, Focused ? Theme.Teal : Color.Transparent, Focused ? Theme.S(2f) : Theme.S(1f));
        using var font = Theme.BodySemibold(9.75f);
        using var subFont = Theme.Body(8.25f);
        for (int i = 0; i < _items.Length; i++)
        {
            var r = SegmentRect(i);
            bool sel = i == _selectedIndex;
            if (sel) Theme.PaintCard(g, r, Theme.S(9), Color.White);
            Color color = sel ? Theme.Navy : Theme.Muted;
            // An item without a subtitle centers its title in the segment; otherwise the title
            // goes just above the middle and the Muted subtitle just below.
            if (string.IsNullOrEmpty(_items[i].Sub))
                TextRenderer.DrawText(g, _items[i].Title, font, r, color,
                    TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            else
            {
                TextRenderer.DrawText(g, _items[i].Title, font, new Rectangle(r.X, r.Y + r.Height / 2 - Theme.S(18), r.Width, Theme.S(18)), color,
                    TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter);
                TextRenderer.DrawText(g, _items[i].Sub, subFont, new Rectangle(r.X, r.Y + r.Height / 2 + Theme.S(1), r.Width, Theme.S(16)), Theme.Muted,
                    TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter);
            }
        }
    }
}

// Horizontal stepper with numbered/checked circles.
internal class StepperControl : Control
{
    private readonly string[] _labels;
    /// <summary>
    /// 1-based; steps below it draw as done and steps above it as pending.
    /// </summary>
    private int _current = 1;
    private int _hover = -1;
    /// <summary>
    /// Pill rectangles, computed once in the constructor and shared by painting and hit-testing.
    /// </summary>
    private Rectangle[] _pills = Array.Empty<Rectangle>();
    /// <summary>
    /// Carries a 1-based step; nothing here changes Current, so a handler must set it for the
    /// highlight to move.
    /// </summary>
    public event Action<int>? StepClicked;

    public StepperControl(string[] labels)
    {
        _labels = labels;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        TabStop = true;
        // Font and Height must be set before ComputePills, which measures labels with this Font
        // and derives pill height from Height.
        Font = Theme.BodySemibold(9.5f);
        Height = Theme.S(44);
        ComputePills();
    }

    public int Current
    {
        get => _current;
        // Redraws at once; 0 shows every step as pending, and a value past the last step shows all
        // as done.
        set { _current = value; Invalidate(); }
    }

    private void ComputePills()
    {
        _pills = new Rectangle[_labels.Length];
        int x = Theme.S(4);
        for (int i = 0; i < _labels.Length; i++)
        {
            int textW = TextRenderer.MeasureText(_labels[i], Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
            // Pill width is a fixed allowance for the circle and padding plus the measured label,
            // so a 60-wide label gives Theme.S(51) + 60.
            int w = Theme.S(51) + textW;
            _pills[i] = new Rectangle(x, Theme.S(4), w, Height - Theme.S(8));
            x += w + Theme.S(2);
        }
        // Width follows the pill row, so longer labels widen the control.
        Width = x + Theme.S(2);
    }

    private int HitTest(Point p)
    {
        for (int i = 0; i < _pills.Length; i++)
            if (_pills[i].Contains(p)) return i;
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int h = HitTest(e.Location);
        // Repaints and swaps the cursor only when the hovered pill changes.
        if (h != _hover) { _hover = h; Cursor = h >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
        base.OnMouseMove(e);
    }
    protected override void OnMouseLeave(EventArgs e) { _hover = -1; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        int h = HitTest(e.Location);
        if (h >= 0) StepClicked?.Invoke(h + 1);
        base.OnMouseDown(e);
    }

    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Left or Keys.Right || base.IsInputKey(keyData);
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Requests a neighbour only if it exists: with Current 1, Left raises nothing and stays
        // unhandled.
        if (e.KeyCode == Keys.Left && _current > 1) { StepClicked?.Invoke(_current - 1); e.Handled = true; }
        else if (e.KeyCode == Keys.Right && _current < _labels.Length) { StepClicked?.Invoke(_current + 1); e.Handled = true; }
        base.OnKeyDown(e);
    }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Surface);
        Theme.PaintCard(g, ClientRectangle, Height / 2f, Theme.SurfaceAlt, Focused ? Theme.Teal : Color.Transparent, Focused ? Theme.S(2f) : Theme.S(1f));
        using var numFont = Theme.Mono(8.5f);
        for (int i = 0; i < _labels.Length; i++)
        {
            int step = i + 1;
            var pill = _pills[i];
            bool active = step == _current;
            bool done = step < _current;
            // The active pill is Navy and never shows hover; other pills get a Line fill while
            // hovered.
            if (active) Theme.PaintCard(g, pill, pill.Height / 2f, Theme.Navy);
            else if (i == _hover) Theme.PaintCard(g, pill, pill.Height / 2f, Theme.Line);

            var circle = new Rectangle(pill.X + Theme.S(6), pill.Y + (pill.Height - Theme.S(24)) / 2, Theme.S(24), Theme.S(24));
            // With Current 3, steps 1 and 2 get teal circles with checks, step 3 a coral circle
            // with its number, and step 4 a Line circle with its number.
            using (var b = new SolidBrush(active ? Theme.Coral : done ? Theme.Teal : Theme.Line)) g.FillEllipse(b, circle);
            if (done) Icons.Draw(g, "check", new RectangleF(circle.X + Theme.S(5), circle.Y + Theme.S(5), Theme.S(14), Theme.S(14)), Theme.CoralInk, 2.4f);
            else TextRenderer.DrawText(g, step.ToString(System.Globalization.CultureInfo.InvariantCulture), numFont, circle, active ? Theme.CoralInk : Theme.Navy,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            var labelRect = new Rectangle(circle.Right + Theme.S(8), pill.Y, pill.Width, pill.Height);
            Color color = active ? Theme.Bg : done ? Theme.Navy : Theme.Muted;
            TextRenderer.DrawText(g, _labels[i], Font, labelRect, color,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }
}

// Navy tool-rail button with centered icon and label.
internal class RailButton : Button
{
    public string IconName { get; set; }
    private bool _hover;
    public RailButton()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Size = new Size(Theme.S(60), Theme.S(56));
        Cursor = Cursors.Hand;
        Font = Theme.Body(7.75f);
    }
    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Theme.Navy);
        // Hover and focus share the NavyHover card; only focus adds the teal outline.
        if (_hover || (Focused && ShowFocusCues))
            Theme.PaintCard(g, ClientRectangle, Theme.S(12), Theme.NavyHover, (Focused && ShowFocusCues) ? Theme.Teal : Color.Transparent, Theme.S(1.5f));
        Icons.Draw(g, IconName, new RectangleF((Width - Theme.S(22)) / 2f, Theme.S(8), Theme.S(22), Theme.S(22)), Theme.Bg, 1.8f, Theme.Coral);
        // The caption is the Button's Text, ellipsized when it is too wide.
        TextRenderer.DrawText(g, Text, Font, new Rectangle(0, Theme.S(33), Width, Theme.S(18)), Theme.Bg,
            TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter);
    }
}

// Preflight checklist row. White with a teal chip when complete, coral tint when not.
internal class ChecklistRow : Control
{
    /// <summary>
    /// Fixed at construction; the row has no way to change its status later.
    /// </summary>
    private readonly bool _ok;
    private readonly string _title;
    private readonly string _detail;
    public ChecklistRow(bool ok, string title, string detail)
    {
        _ok = ok; _title = title; _detail = detail;
        // Title and detail are joined into one accessible name, separated by a period and a space.
        AccessibleName = title + ". " + detail;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Surface);
        // Complete rows are white with a Line border and a teal check chip; incomplete rows use a
        // coral tint, a coral border and an alert chip.
        Theme.PaintCard(g, ClientRectangle, Theme.S(12), _ok ? Color.White : Theme.CoralTint, _ok ? Theme.Line : Theme.CoralLine);
        var chip = new Rectangle(Theme.S(14), Theme.S(14), Theme.S(26), Theme.S(26));
        using (var b = new SolidBrush(_ok ? Theme.Teal : Theme.Coral)) g.FillEllipse(b, chip);
        Icons.Draw(g, _ok ? "check" : "alert", new RectangleF(chip.X + Theme.S(5), chip.Y + Theme.S(5), Theme.S(16), Theme.S(16)), Theme.CoralInk, 2.4f);
        using var titleFont = Theme.BodySemibold(9.75f);
        using var detailFont = Theme.Body(8.75f);
        TextRenderer.DrawText(g, _title, titleFont,
            new Rectangle(Theme.S(52), Theme.S(12), Width - Theme.S(62), Theme.S(20)), Theme.Navy,
            TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        // The detail fills the remaining height, wrapping and ending in an ellipsis when it
        // overflows.
        TextRenderer.DrawText(g, _detail, detailFont,
            new Rectangle(Theme.S(52), Theme.S(34), Width - Theme.S(62), Height - Theme.S(40)), Theme.Muted,
            TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
    }
}
