/*
 * Shows a small borderless, topmost, click-through badge with a pulsing orange dot and a short
 * status text beside the mouse pointer. The constructor builds the content and parks the window
 * off-screen. OnSourceInitialized then adds native extended styles so the badge is not activated,
 * lets clicks pass through and stays off Alt+Tab. ShowNearCursor shows it, measures it in device
 * pixels and moves it next to the pointer inside the monitor's work area; SetText changes only the
 * text.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using AiHotkey.Native;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;

namespace AiHotkey.UI;

public sealed class ProcessingIndicator : Window
{
    private readonly TextBlock _label;

    public ProcessingIndicator()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        // Starting far off-screen keeps the first Show from drawing at a default position before
        // ShowNearCursor moves it.
        Left = -10000;
        Top = -10000;

        var dot = new Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0x6A, 0x00)),
            Margin = new Thickness(0, 0, 7, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        var fade = new DoubleAnimation(1, 0.25, TimeSpan.FromMilliseconds(550))
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever
        };
        // Opacity runs from 1 to 0.25 in 550 ms and back again, so one full pulse takes 1.1 s.
        dot.BeginAnimation(OpacityProperty, fade);
        _label = new TextBlock
        {
            Text = "Rewriting…",
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 12,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            VerticalAlignment = VerticalAlignment.Center
        };

        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        panel.Children.Add(dot);
        panel.Children.Add(_label);
        Content = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(240, 31, 37, 43)),
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(10, 4, 12, 5),
            Child = panel,
            IsHitTestVisible = false
        };
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // A native handle exists only from this point, so the extended styles cannot be set in the
        // constructor.
        var hwnd = new WindowInteropHelper(this).Handle;
        var exStyle = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE).ToInt64();
        exStyle |= NativeMethods.WS_EX_NOACTIVATE
                 | NativeMethods.WS_EX_TRANSPARENT
                 | NativeMethods.WS_EX_TOOLWINDOW;
        NativeMethods.SetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE, new IntPtr(exStyle));
    }

    public void ShowNearCursor(string text = "Rewriting…")
    {
        _label.Text = text;
        // Showing first gives the window a handle and a presentation source, both needed below for
        // measuring and moving it.
        if (!IsVisible)
        {
            Show();
        }

        if (!NativeMethods.GetCursorPos(out var point))
        {
            return;
        }

        var hwnd = new WindowInteropHelper(this).Handle;
        var source = PresentationSource.FromVisual(this);
        // The cursor position is in device pixels. At 150% scaling, M11 is 1.5, so a width of 100
        // units becomes 150 pixels.
        double dpiX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        double dpiY = source?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;
        // Forces a layout pass so ActualWidth and ActualHeight include the new text.
        UpdateLayout();
        int width = (int)Math.Ceiling(ActualWidth * dpiX);
        int height = (int)Math.Ceiling(ActualHeight * dpiY);

        int x = point.X + 16, y = point.Y + 20;
        var monitor = NativeMethods.MonitorFromPoint(point, NativeMethods.MONITOR_DEFAULTTONEAREST);
        var info = new NativeMethods.MONITORINFO
        {
            cbSize = Marshal.SizeOf<NativeMethods.MONITORINFO>()
        };
        if (NativeMethods.GetMonitorInfo(monitor, ref info))
        {
            x = Math.Min(x, info.rcWork.Right - width);
            // If the badge would run past the bottom, it flips above the pointer. With pointer y
            // 1000, height 30 and bottom 1040, y would be 1020, and 1020 + 30 exceeds 1040, so y
            // becomes 962.
            y = y + height > info.rcWork.Bottom ? point.Y - height - 8 : y;
        }

        // SWP_NOSIZE makes the call ignore the 0, 0 size.
        NativeMethods.SetWindowPos(hwnd, NativeMethods.HWND_TOPMOST, x, y, 0, 0,
            NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_SHOWWINDOW | NativeMethods.SWP_NOSIZE);
    }

    public void SetText(string text) => _label.Text = text;
}
