using System.Drawing;
using System.Drawing.Drawing2D;

namespace AiHotkey.Services;

/// <summary>
/// The tray glyph, drawn rather than loaded so it is sharp at every small-icon size: a key cap
/// outline in the taskbar's text colour with an orange spark in it.
/// </summary>
internal static class BrandMark
{
    /// <summary>The brand colour, also the tray's "working" badge.</summary>
    public static readonly Color Orange = Color.FromArgb(255, 106, 0);

    /// <summary>Draws the glyph into a <paramref name="size"/>-pixel square; muted greys it out for "disabled".</summary>
    public static void Draw(Graphics graphics, int size, bool dark, bool muted)
    {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Color outline = muted ? Color.Gray : dark ? Color.White : Color.FromArgb(31, 37, 43);
        float stroke = Math.Max(1.5f, size / 10f);
        float inset = stroke / 2 + size * 0.06f;
        var cap = new RectangleF(inset, inset, size - 2 * inset, size - 2 * inset);
        using (var path = new GraphicsPath())
        {
            float r = cap.Width / 3;
            path.AddArc(cap.Left, cap.Top, r, r, 180, 90);
            path.AddArc(cap.Right - r, cap.Top, r, r, 270, 90);
            path.AddArc(cap.Right - r, cap.Bottom - r, r, r, 0, 90);
            path.AddArc(cap.Left, cap.Bottom - r, r, r, 90, 90);
            path.CloseFigure();
            using var pen = new Pen(outline, stroke);
            graphics.DrawPath(pen, path);
        }
        float spark = size * 0.34f;
        using var brush = new SolidBrush(muted ? Color.Gray : Orange);
        graphics.FillEllipse(brush, (size - spark) / 2, (size - spark) / 2, spark, spark);
    }
}
