/*
 * Draws named line icons and the product wordmark with GDI+. Draw places each icon's shape by
 * fractions of the target box and strokes it with a main pen and an accent pen, both scaled by
 * Theme.S. It saves and restores the Graphics state around its changes, so the caller's smoothing
 * mode survives, and an unknown name draws nothing. DrawWordmark sizes a coral triangle and two
 * lines of text from the box.
 */
using System.Drawing.Drawing2D;

namespace BravoMex;

/// <summary>Simple line icons drawn in a box, plus the product wordmark.</summary>
public static class Icons
{
    public static void Draw(Graphics g, string name, RectangleF box, Color color, float stroke = 1.6f, Color? accent = null)
    {
        // Saving first lets Restore at the end undo the anti-alias setting made here.
        var state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(color, Theme.S(stroke)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        // With no accent colour, the accent pen uses the main colour, so two-tone icons come out
        // in one colour.
        using var accentPen = new Pen(accent ?? color, Theme.S(stroke)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        float x = box.X, y = box.Y, w = box.Width, h = box.Height;
        // Maps box fractions to pixels; e.g. for box (10, 20, 40, 40), P(0.5, 0.15) is (30, 26).
        PointF P(float px, float py) => new(x + w * px, y + h * py);
        switch (name)
        {
            case "check":
                g.DrawLines(pen, new[] { P(0.15f, 0.55f), P(0.4f, 0.8f), P(0.88f, 0.22f) });
                break;
            case "alert":
                g.DrawLine(pen, P(0.5f, 0.15f), P(0.5f, 0.6f));
                // A stroke 0.02 of the box long with round caps renders as the dot under the bar.
                g.DrawLine(pen, P(0.5f, 0.82f), P(0.5f, 0.84f));
                break;
            case "drone":
                g.DrawRectangle(pen, x + w * 0.38f, y + h * 0.38f, w * 0.24f, h * 0.24f);
                // Each arm runs from the centre to a corner point, with a 0.28-wide accent circle
                // centred on that point as its rotor.
                foreach (var (cx, cy) in new[] { (0.2f, 0.2f), (0.8f, 0.2f), (0.2f, 0.8f), (0.8f, 0.8f) })
                {
                    g.DrawLine(pen, P(0.5f, 0.5f), P(cx, cy));
                    g.DrawEllipse(accentPen, x + w * (cx - 0.14f), y + h * (cy - 0.14f), w * 0.28f, h * 0.28f);
                }
                break;
            case "search":
                g.DrawEllipse(pen, x + w * 0.1f, y + h * 0.1f, w * 0.56f, h * 0.56f);
                g.DrawLine(pen, P(0.6f, 0.6f), P(0.9f, 0.9f));
                break;
            case "logout":
                g.DrawLines(pen, new[] { P(0.45f, 0.15f), P(0.15f, 0.15f), P(0.15f, 0.85f), P(0.45f, 0.85f) });
                g.DrawLine(pen, P(0.4f, 0.5f), P(0.9f, 0.5f));
                g.DrawLines(pen, new[] { P(0.72f, 0.32f), P(0.9f, 0.5f), P(0.72f, 0.68f) });
                break;
            case "user":
                g.DrawEllipse(pen, x + w * 0.32f, y + h * 0.1f, w * 0.36f, h * 0.36f);
                // A 180° sweep starting at 180° draws the top half of the ellipse, giving the
                // shoulders below the head.
                g.DrawArc(pen, x + w * 0.15f, y + h * 0.55f, w * 0.7f, h * 0.7f, 180, 180);
                break;
            case "plus":
                g.DrawLine(pen, P(0.5f, 0.15f), P(0.5f, 0.85f));
                g.DrawLine(pen, P(0.15f, 0.5f), P(0.85f, 0.5f));
                break;
            case "draw":
                g.DrawPolygon(pen, new[] { P(0.15f, 0.3f), P(0.7f, 0.15f), P(0.85f, 0.75f), P(0.3f, 0.85f) });
                // Small accent circles mark each corner of the polygon as a vertex handle.
                foreach (var c in new[] { P(0.15f, 0.3f), P(0.7f, 0.15f), P(0.85f, 0.75f), P(0.3f, 0.85f) })
                    g.DrawEllipse(accentPen, c.X - w * 0.06f, c.Y - h * 0.06f, w * 0.12f, h * 0.12f);
                break;
            case "file":
            case "kml":
            case "wpml":
                // file, kml and wpml share one outline: a page with a folded top-right corner and
                // two accent text lines.
                g.DrawLines(pen, new[] { P(0.6f, 0.1f), P(0.2f, 0.1f), P(0.2f, 0.9f), P(0.8f, 0.9f), P(0.8f, 0.3f), P(0.6f, 0.1f), P(0.6f, 0.3f), P(0.8f, 0.3f) });
                g.DrawLine(accentPen, P(0.35f, 0.55f), P(0.65f, 0.55f));
                g.DrawLine(accentPen, P(0.35f, 0.72f), P(0.65f, 0.72f));
                break;
            case "trash":
                g.DrawLine(pen, P(0.15f, 0.25f), P(0.85f, 0.25f));
                g.DrawLines(pen, new[] { P(0.25f, 0.25f), P(0.3f, 0.9f), P(0.7f, 0.9f), P(0.75f, 0.25f) });
                g.DrawLine(pen, P(0.4f, 0.1f), P(0.6f, 0.1f));
                break;
            case "takeoff":
                // The circle fills the whole box, and the three accent strokes inside it form an
                // H.
                g.DrawEllipse(pen, box);
                g.DrawLine(accentPen, P(0.35f, 0.28f), P(0.35f, 0.72f));
                g.DrawLine(accentPen, P(0.65f, 0.28f), P(0.65f, 0.72f));
                g.DrawLine(accentPen, P(0.35f, 0.5f), P(0.65f, 0.5f));
                break;
            case "layers":
                g.DrawPolygon(pen, new[] { P(0.5f, 0.15f), P(0.9f, 0.38f), P(0.5f, 0.6f), P(0.1f, 0.38f) });
                g.DrawLines(accentPen, new[] { P(0.1f, 0.62f), P(0.5f, 0.85f), P(0.9f, 0.62f) });
                break;
            case "locate":
                g.DrawEllipse(pen, x + w * 0.2f, y + h * 0.2f, w * 0.6f, h * 0.6f);
                g.DrawEllipse(accentPen, x + w * 0.42f, y + h * 0.42f, w * 0.16f, h * 0.16f);
                // The crosshair ticks reach the very edge of the box, outside the ring that spans
                // 0.2 to 0.8.
                g.DrawLine(pen, P(0.5f, 0f), P(0.5f, 0.2f));
                g.DrawLine(pen, P(0.5f, 0.8f), P(0.5f, 1f));
                g.DrawLine(pen, P(0f, 0.5f), P(0.2f, 0.5f));
                g.DrawLine(pen, P(0.8f, 0.5f), P(1f, 0.5f));
                break;
            case "download":
            // download and export share the same arrow over an accent baseline.
            case "export":
                g.DrawLine(pen, P(0.5f, 0.1f), P(0.5f, 0.65f));
                g.DrawLines(pen, new[] { P(0.28f, 0.45f), P(0.5f, 0.67f), P(0.72f, 0.45f) });
                g.DrawLine(accentPen, P(0.15f, 0.88f), P(0.85f, 0.88f));
                break;
            case "back":
                g.DrawLine(pen, P(0.15f, 0.5f), P(0.85f, 0.5f));
                g.DrawLines(pen, new[] { P(0.45f, 0.2f), P(0.15f, 0.5f), P(0.45f, 0.8f) });
                break;
            case "save":
                g.DrawRectangle(pen, x + w * 0.15f, y + h * 0.15f, w * 0.7f, h * 0.7f);
                // The accent rectangle at the top edge of the outer square marks the shutter of
                // the disk shape.
                g.DrawRectangle(accentPen, x + w * 0.32f, y + h * 0.15f, w * 0.36f, h * 0.22f);
                break;
            case "photo":
                g.DrawRectangle(pen, x + w * 0.1f, y + h * 0.28f, w * 0.8f, h * 0.56f);
                g.DrawEllipse(accentPen, x + w * 0.37f, y + h * 0.4f, w * 0.26f, h * 0.3f);
                break;
        }
        g.Restore(state);
    }

    /// <summary>The product's wordmark: a coral-marked NORRIMEX over a teal MAPPER, in white on navy.</summary>
    public static void DrawWordmark(Graphics g, RectangleF box)
    {
        var state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The triangle's side is the smaller of 60% of the height and 30% of the width; e.g. a
        // 200×50 box gives 30.
        float mark = Math.Min(box.Height * 0.6f, box.Width * 0.3f);
        using (var coral = new SolidBrush(Theme.Coral))
            g.FillPolygon(coral, new[] { new PointF(box.X, box.Y + mark), new PointF(box.X + mark / 2f, box.Y), new PointF(box.X + mark, box.Y + mark) });
        // Font sizes follow the box height with floors of 6 and 5; e.g. a 20-high box gives 6
        // rather than 4 for the top line.
        using (var top = Theme.DisplayBold(Math.Max(6f, box.Height / 5f)))
        using (var bottom = Theme.Mono(Math.Max(5f, box.Height / 7f)))
        {
            // Text starts after the triangle plus a scaled 8-pixel gap, truncated to whole pixels
            // for TextRenderer.
            var left = (int)(box.X + mark + Theme.S(8));
            TextRenderer.DrawText(g, "NORRIMEX", top, new Point(left, (int)box.Y), Color.White, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            // MAPPER starts 42% of the way down the box, below NORRIMEX, which sits at the top
            // edge.
            TextRenderer.DrawText(g, "MAPPER", bottom, new Point(left, (int)(box.Y + box.Height * 0.42f)), Theme.Teal, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        }
        g.Restore(state);
    }
}
