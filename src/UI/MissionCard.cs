/*
 * Paints a clickable mission card with a thumbnail strip across the top, a round three-dot menu
 * button, a type badge, the mission name, its date, an info line and an open button. The thumbnail
 * shows imagery fetched once, asynchronously, from MissionThumbnails, with the mission's points
 * drawn over it. Until an image arrives, or when the mission has no view, a drawn placeholder map
 * is shown with the mission's shape fitted inside it. Mouse handlers track hover over the card and
 * over the menu button. A left-button release on the menu button raises MenuRequested and swallows
 * the Click that follows it.
 */
using System.Drawing.Drawing2D;
using System.Drawing;

namespace BravoMex;

internal class MissionCard : Button
{
    private readonly MissionRecord _mission;
    private readonly double _areaHa;
    /// <summary>
    /// _hover sets the border, the open-button colours and the repaint on enter and leave;
    /// _hoverMenu sets only the menu button's colours.
    /// </summary>
    private bool _hover, _hoverMenu;
    /// <summary>
    /// Set in OnMouseUp and cleared by the next OnClick.
    /// </summary>
    private bool _suppressClick;
    /// <summary>
    /// Stays null until LoadSatelliteAsync returns an image, and the placeholder is painted while
    /// it is null.
    /// </summary>
    private Image? _satellite;
    /// <summary>
    /// When this is null, no image is requested and OnPaint always draws the placeholder.
    /// </summary>
    private readonly MissionThumbnails.View? _view;
    public event Action<Point>? MenuRequested;

    /// <summary>
    /// A 36-unit square whose right edge is 12 units from the card's right side and whose top is 10
    /// units down. Hit testing, partial invalidation and painting all use it.
    /// </summary>
    private Rectangle MenuButton => new(Width - Theme.S(48), Theme.S(10), Theme.S(36), Theme.S(36));

    public MissionCard(MissionRecord mission, double areaHa)
    {
        _mission = mission;
        _areaHa = areaHa;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; Cursor = Cursors.Hand;
        Text = ""; AccessibleName = mission.Name;
        _view = MissionThumbnails.ViewFor(mission);
        // The task is not awaited. The image is requested at the Width the control has at this
        // point.
        _ = LoadSatelliteAsync();
    }

    private async Task LoadSatelliteAsync()
    {
        if (_view is null || Disposing)
            return;
        var image = await MissionThumbnails.GetAsync(_mission, Width, Theme.S(140));
        // The control may have been disposed while the fetch was pending, so disposal is checked
        // again after the await.
        if (Disposing || IsDisposed || image is null)
            return;
        _satellite = image;
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; _hoverMenu = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        var inMenu = MenuButton.Contains(e.Location);
        // Only the menu rectangle is repainted, and only when the hover state actually changes,
        // not on every move.
        if (inMenu != _hoverMenu) { _hoverMenu = inMenu; Invalidate(MenuButton); }
        base.OnMouseMove(e);
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && MenuButton.Contains(e.Location))
        {
            _suppressClick = true;
            // The anchor is in client coordinates: the menu button's left edge, 4 units below its
            // bottom.
            MenuRequested?.Invoke(new Point(MenuButton.Left, MenuButton.Bottom + Theme.S(4)));
        }
        base.OnMouseUp(e);
    }
    /// <summary>
    /// Button raises Click after the mouse-up, so the flag set there swallows exactly that one
    /// click.
    /// </summary>
    protected override void OnClick(EventArgs e) { if (_suppressClick) { _suppressClick = false; return; } base.OnClick(e); }
    protected override void Dispose(bool disposing)
    {
        // _satellite is not disposed: the thumbnail cache shares the same image.
        if (disposing) ContextMenuStrip?.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Bg);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var radius = Theme.S(18);
        // The half-pixel offset and the 1.5 shrink keep the one-pixel border stroke inside the
        // client area.
        using var path = Theme.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), radius);
        using (var fill = new SolidBrush(Theme.Surface)) g.FillPath(fill, path);

        var thumb = Theme.S(140); var thumbRect = new RectangleF(0, 0, Width, thumb);
        // The clip is the rounded outline intersected with the top strip, so the thumbnail takes
        // the card's rounded top corners.
        var saved = g.Save(); g.SetClip(path); g.IntersectClip(thumbRect);
        if (_satellite is not null && _view is not null)
        {
            // Fill the thumbnail at the image's own aspect ratio: scale up and crop, so the area fills the card instead of sitting in a corner
            var scale = Math.Max(thumbRect.Width / _satellite.Width, thumbRect.Height / _satellite.Height);
            var destW = _satellite.Width * scale; var destH = _satellite.Height * scale;
            // Example: a 200x100 image in a 300x140 strip gives scale max(1.5, 1.4) = 1.5 and a
            // 300x150 image, so oy = -5 and 5 units are cropped top and bottom.
            var ox = thumbRect.X + (thumbRect.Width - destW) / 2; var oy = thumbRect.Y + (thumbRect.Height - destH) / 2;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(_satellite, ox, oy, destW, destH);
            // Points go through the view into image pixels, then through the same scale and offset
            // as the image, so the overlay lines up with the imagery.
            var screenPoints = MissionThumbnails.Points(_mission)
                .Select(p => _view.Value.ToImage(p.Item1, p.Item2))
                .Select(p => new PointF(ox + p.X * scale, oy + p.Y * scale))
                .ToArray();
            DrawGeometry(g, screenPoints, true);
        }
        else
        {
            using (var baseFill = new SolidBrush(Color.FromArgb(217, 211, 195))) g.FillRectangle(baseFill, thumbRect);
            using (var blockBrush = new SolidBrush(Color.FromArgb(203, 196, 178)))
            {
                g.FillRectangle(blockBrush, Theme.S(12), Theme.S(14), Theme.S(70), Theme.S(40));
                g.FillRectangle(blockBrush, Width - Theme.S(80), thumb - Theme.S(48), Theme.S(66), Theme.S(36));
            }
            using (var road = new Pen(Color.FromArgb(239, 234, 224), Theme.S(6))) g.DrawLine(road, 0, thumb * 0.52f, Width, thumb * 0.48f);
            using (var road = new Pen(Color.FromArgb(239, 234, 224), Theme.S(4))) g.DrawLine(road, Width * 0.70f, 0, Width * 0.68f, thumb);
            // The shape box is inset 24 units on each side and 16 units top and bottom.
            DrawShape(g, new RectangleF(Theme.S(24), Theme.S(16), Width - Theme.S(48), thumb - Theme.S(32)));
        }
        g.Restore(saved);
        using (var border = new Pen(_hover || Focused ? Theme.Teal : Theme.Line, _hover || Focused ? Theme.S(1.5f) : 1f))
            g.DrawPath(border, path);

        var menu = MenuButton;
        // When not hovered, the menu background is the surface colour at alpha 235, so a little of
        // the thumbnail shows through.
        Theme.PaintCard(g, menu, menu.Height / 2f, _hoverMenu ? Theme.Navy : Color.FromArgb(235, Theme.Surface));
        using (var dots = new SolidBrush(_hoverMenu ? Theme.Bg : Theme.Navy))
        {
            var dotSize = Theme.S(2.2f); var centerY = menu.Top + menu.Height / 2f;
            // Three dots sit at -7, 0 and +7 units from the button's centre.
            for (var offset = -1; offset <= 1; offset++)
            {
                var centerX = menu.Left + menu.Width / 2f + offset * Theme.S(7f);
                g.FillEllipse(dots, centerX - dotSize, centerY - dotSize, dotSize * 2, dotSize * 2);
            }
        }
        var pad = Theme.S(16);
        var textY = thumb + Theme.S(14);
        using var name = Theme.BodySemibold(10.5f);
        using var meta = Theme.Body(8.75f);
        using var info = Theme.Mono(8.5f);
        using var badgeFont = Theme.BodySemibold(8f);
        // Mission type badge
        var typeText = _mission.MissionType == "Wpml" ? Localization.T("card.type_wpml") : Localization.T("card.type_grid");
        // The badge is the measured text width plus 18 units of padding, and it is right-aligned
        // one pad in from the edge.
        var badgeW = TextRenderer.MeasureText(g, typeText, badgeFont, Size.Empty, TextFormatFlags.NoPadding).Width + Theme.S(18);
        var badge = new Rectangle(Width - pad - badgeW, textY, badgeW, Theme.S(22));
        var wpml = _mission.MissionType == "Wpml";
        Theme.PaintCard(g, badge, badge.Height / 2f, wpml ? Theme.Navy : Color.FromArgb(212, 236, 231));
        TextRenderer.DrawText(g, typeText, badgeFont, badge, wpml ? Theme.Bg : Color.FromArgb(28, 95, 87), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        // The name ends 8 units before the badge and is ellipsized if it does not fit.
        TextRenderer.DrawText(g, _mission.Name, name, new Rectangle(pad, textY, badge.Left - pad - Theme.S(8), Theme.S(24)), Theme.Navy, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        textY += Theme.S(24);
        TextRenderer.DrawText(g, _mission.CreatedAt.ToString(Localization.T("card.date_format")), meta, new Point(pad, textY), Theme.Muted, TextFormatFlags.NoPadding);
        textY += Theme.S(26);
        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        var parts = new List<string>();
        // The area is left out when it is zero or negative. Invariant culture keeps a decimal
        // point in every locale, so 3.5 prints as "3.50 ha".
        if (_areaHa > 0) parts.Add(_areaHa.ToString("F2", invariant) + " ha");
        // Wpml missions use the first waypoint's altitude, or 0 when there are no waypoints; other
        // missions use AltitudeMeters. A value of 0 is not shown.
        var alt = _mission.MissionType == "Wpml" ? _mission.Waypoints?.FirstOrDefault()?.Altitude ?? 0 : _mission.AltitudeMeters;
        if (alt > 0) parts.Add(alt.ToString("0", invariant) + " m");
        // Replace removes every occurrence of that prefix text, not only a leading one.
        if (!string.IsNullOrEmpty(_mission.DroneName)) parts.Add(_mission.DroneName.Replace("DJI ", ""));
        TextRenderer.DrawText(g, string.Join("  ·  ", parts), info, new Rectangle(pad, textY, Width - pad * 2, Theme.S(20)), Theme.Navy, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        // The open button is anchored to the bottom, one pad above the card's lower edge, and is
        // 38 units tall.
        var openR = new Rectangle(pad, Height - pad - Theme.S(38), Width - pad * 2, Theme.S(38));
        Theme.PaintCard(g, openR, Theme.S(10), _hover ? Theme.Navy : Theme.Surface, Theme.Navy);
        using var open = Theme.BodySemibold(9.5f);
        TextRenderer.DrawText(g, Localization.T("dashboard.open"), open, openR, _hover ? Theme.Bg : Theme.Navy, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }

    private void DrawShape(Graphics g, RectangleF box)
    {
        // Waypoint missions draw their route, the others their survey polygon.
        var geoPoints = _mission.MissionType == "Wpml"
            ? (_mission.Waypoints ?? []).Select(w => (w.Latitude, w.Longitude)).ToList()
            : (_mission.SurveyPolygon ?? []).Select(p => (p.Lat, p.Lng)).ToList();
        if (geoPoints.Count < 2) return;
        // Put the points on a plane (latitude scaled to the same measure as longitude), then scale the whole shape into the thumbnail box
        var lat0 = geoPoints.Average(p => p.Item1) * Math.PI / 180;
        var planePoints = geoPoints.Select(p => (X: p.Item2 * Math.Cos(lat0), Y: -p.Item1)).ToList();
        var minX = planePoints.Min(p => p.X); var maxX = planePoints.Max(p => p.X);
        var minY = planePoints.Min(p => p.Y); var maxY = planePoints.Max(p => p.Y);
        // Spans are clamped so that points sharing one coordinate do not cause a division by zero.
        var spanX = Math.Max(maxX - minX, 1e-9); var spanY = Math.Max(maxY - minY, 1e-9);
        // A single scale keeps the aspect ratio, and the shape is centred. Example: spans of 2x1
        // in a 200x160 box give scale min(100, 160) = 100, a 200x100 shape and a 30-unit top
        // offset.
        var scale = Math.Min(box.Width / spanX, box.Height / spanY);
        var offX = box.X + (box.Width - spanX * scale) / 2;
        var offY = box.Y + (box.Height - spanY * scale) / 2;
        var screen = planePoints.Select(p => new PointF((float)(offX + (p.X - minX) * scale), (float)(offY + (p.Y - minY) * scale))).ToArray();
        DrawGeometry(g, screen, false);
    }

    private void DrawGeometry(Graphics g, PointF[] screen, bool onImagery)
    {
        var wpml = _mission.MissionType == "Wpml";
        // A route needs at least two points to draw a line.
        if (screen.Length < 2) return;
        if (wpml)
        {
            // The white halo is drawn only over imagery, to give contrast under the coral route.
            if (onImagery) using (var halo = new Pen(Color.FromArgb(200, 255, 255, 255), Theme.S(4)) { LineJoin = LineJoin.Round }) g.DrawLines(halo, screen);
            using var route = new Pen(Theme.Coral, Theme.S(1.8f)) { LineJoin = LineJoin.Round };
            g.DrawLines(route, screen);
            using var dot = new SolidBrush(Theme.Navy);
            // The navy dot marks the first waypoint.
            g.FillEllipse(dot, screen[0].X - Theme.S(4f), screen[0].Y - Theme.S(4f), Theme.S(8f), Theme.S(8f));
            return;
        }
        // A polygon needs at least three vertices.
        if (screen.Length < 3) return;
        using var polygon = new GraphicsPath();
        polygon.AddPolygon(screen);
        using (var overlay = new SolidBrush(Color.FromArgb(onImagery ? 70 : 52, Theme.Teal))) g.FillPath(overlay, polygon);
        // The clip is intersected with the clip already set in OnPaint, so hatch lines stay inside
        // both the polygon and the thumbnail. Restore then returns it to OnPaint's clip.
        var saved = g.Save(); g.SetClip(polygon, CombineMode.Intersect);
        using (var lines = new Pen(Color.FromArgb(220, Theme.Coral), Theme.S(1.3f)))
        {
            var bounds = polygon.GetBounds();
            // Vertical hatch lines run every 9 units, starting 7 units in from the polygon's left
            // bound.
            for (var x = bounds.Left + Theme.S(7); x < bounds.Right; x += Theme.S(9))
                g.DrawLine(lines, x, bounds.Top, x, bounds.Bottom);
        }
        g.Restore(saved);
        if (onImagery) using (var halo = new Pen(Color.FromArgb(210, 255, 255, 255), Theme.S(4.4f)) { LineJoin = LineJoin.Round }) g.DrawPath(halo, polygon);
        using var border = new Pen(Theme.Teal, Theme.S(2.2f)) { LineJoin = LineJoin.Round };
        g.DrawPath(border, polygon);
    }
}
