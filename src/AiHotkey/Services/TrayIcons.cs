/*
 * Draws the tray icons and colours the tray menu for a light or dark theme. The constructor builds
 * one icon for each of four tray states by drawing the brand mark onto a transparent bitmap. It
 * adds a coloured circle to two of them and draws a muted mark for the disabled one. Each icon's
 * native handle is recorded so that Dispose can destroy it. TrayMenuColors turns four chosen
 * colours into the colour table that a menu renderer reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using AiHotkey.Native;

namespace AiHotkey.Services;

internal sealed class TrayIcons : IDisposable
{
    private readonly Dictionary<TrayState, Icon> _icons = [];
    private readonly List<nint> _handles = [];

    public TrayIcons(int size, bool dark)
    {
        _icons[TrayState.Ready] = Create(size, dark, false);
        _icons[TrayState.Processing] = Create(size, dark, false, BrandMark.Orange);
        _icons[TrayState.Error] = Create(size, dark, false, System.Drawing.Color.FromArgb(220, 38, 38));
        _icons[TrayState.Disabled] = Create(size, dark, true);
    }

    /// <summary>
    /// A state not added in the constructor throws KeyNotFoundException.
    /// </summary>
    public Icon this[TrayState state] => _icons[state];
    private Icon Create(int size, bool dark, bool muted, System.Drawing.Color? badge = null)
    {
        using var bitmap = new Bitmap(size, size);
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(System.Drawing.Color.Transparent);
            BrandMark.Draw(graphics, size, dark, muted);
            if (badge is { } color)
            {
                // The badge sits in the bottom-right corner. For size 32 the diameter is 14.72, so
                // the rectangle starts at 17.28 and ends at 31.5. The 0.5 shrink keeps the ring's
                // right and bottom edges inside the bitmap.
                float diameter = size * 0.46f;
                var rectangle = new RectangleF(size - diameter, size - diameter, diameter - 0.5f, diameter - 0.5f);
                using var brush = new SolidBrush(color);
                // The ring width grows with the size but never drops below one pixel: 1 at size
                // 16, 2 at size 32.
                using var ring = new Pen(dark ? System.Drawing.Color.FromArgb(32, 32, 32) : System.Drawing.Color.White, MathF.Max(1, size / 16f));
                graphics.FillEllipse(brush, rectangle);
                graphics.DrawEllipse(ring, rectangle);
            }
        }

        nint handle = bitmap.GetHicon();
        // GetHicon creates a new native icon that disposing the Icon does not free, so the handle
        // is kept for Dispose to destroy.
        _handles.Add(handle);
        return Icon.FromHandle(handle); // Only share the handle. Icon is not a HICON owner.
    }

    public void Dispose()
    {
        foreach (Icon icon in _icons.Values) icon.Dispose();
        // The Icons wrapping these handles are disposed first, so no Icon is left pointing at a
        // destroyed handle.
        foreach (nint handle in _handles) NativeMethods.DestroyIcon(handle);
        _icons.Clear();
        _handles.Clear();
    }
}

internal sealed class TrayMenuColors : ProfessionalColorTable
{
    public TrayMenuColors(bool dark)
    {
        MenuBackground = dark ? System.Drawing.ColorTranslator.FromHtml("#1F252B") : System.Drawing.ColorTranslator.FromHtml("#FFFFFF");
        Text = dark ? System.Drawing.ColorTranslator.FromHtml("#F3F4F6") : System.Drawing.ColorTranslator.FromHtml("#1F252B");
        Hover = dark ? System.Drawing.ColorTranslator.FromHtml("#2D343C") : System.Drawing.ColorTranslator.FromHtml("#F5F6F8");
        Line = dark ? System.Drawing.ColorTranslator.FromHtml("#2D343C") : System.Drawing.ColorTranslator.FromHtml("#E5E7EB");
        UseSystemColors = false;
    }

    public System.Drawing.Color MenuBackground { get; }
    public System.Drawing.Color Text { get; }
    private System.Drawing.Color Hover { get; }
    private System.Drawing.Color Line { get; }
    /// <summary>
    /// The drop-down background and every image-margin gradient stop use one colour, so the menu
    /// looks flat with no separate margin strip.
    /// </summary>
    public override System.Drawing.Color ToolStripDropDownBackground => MenuBackground;
    public override System.Drawing.Color ImageMarginGradientBegin => MenuBackground;
    public override System.Drawing.Color ImageMarginGradientMiddle => MenuBackground;
    public override System.Drawing.Color ImageMarginGradientEnd => MenuBackground;
    public override System.Drawing.Color MenuBorder => Line;
    public override System.Drawing.Color MenuItemBorder => Hover;
    /// <summary>
    /// Selected, pressed and checked items and item borders all share the Hover colour, so
    /// hovering, pressing and checking look the same.
    /// </summary>
    public override System.Drawing.Color MenuItemSelected => Hover;
    public override System.Drawing.Color MenuItemSelectedGradientBegin => Hover;
    public override System.Drawing.Color MenuItemSelectedGradientEnd => Hover;
    public override System.Drawing.Color MenuItemPressedGradientBegin => Hover;
    public override System.Drawing.Color MenuItemPressedGradientEnd => Hover;
    public override System.Drawing.Color SeparatorDark => Line;
    public override System.Drawing.Color SeparatorLight => Line;
    public override System.Drawing.Color CheckBackground => Hover;
    public override System.Drawing.Color CheckSelectedBackground => Hover;
    public override System.Drawing.Color CheckPressedBackground => Hover;
}
