using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Clipboard = System.Windows.Clipboard;
using Screen = System.Windows.Forms.Screen;
using VisualTreeHelper = System.Windows.Media.VisualTreeHelper;
using Brushes = System.Windows.Media.Brushes;

namespace AiHotkey.UI;

/// <summary>Result window: title, result, optional notice, Copy, and an
/// optional Replace that pastes the result over the original selection.</summary>
public partial class ResultWindow : Window
{
    /// <summary>
    /// At most one result window exists; later results reuse it instead of opening another.
    /// </summary>
    private static ResultWindow? _open;
    private Func<string, Task>? _replace;

    private ResultWindow()
    {
        InitializeComponent();
        Closed += (_, _) =>
        {
            // Only clears the slot if it still points at this window.
            if (ReferenceEquals(_open, this))
            {
                _open = null;
            }
        };
    }

    public static void ShowResult(string title, string result, string? notice,
        Func<string, Task>? replace)
    {
        var w = _open;
        if (w is null)
        {
            w = _open = new ResultWindow();
            // Placed only when created, so a reused window stays where the user moved it.
            w.PlaceNearPointer();
        }
        w.Title = "AI Hotkey: " + title;
        w.ResultBox.Text = result;
        w.ResultBox.ScrollToHome();
        w.NoticeText.Text = notice ?? "";
        w.NoticeText.Visibility = string.IsNullOrEmpty(notice)
            ? Visibility.Collapsed
            : Visibility.Visible;
        w.CopiedText.Text = "";
        // Each result replaces the callback and re-enables Replace, which a previous Replace may
        // have disabled.
        w._replace = replace;
        w.ReplaceButton.Visibility = replace is null ? Visibility.Collapsed : Visibility.Visible;
        w.ReplaceButton.IsEnabled = true;
        if (!w.IsVisible)
        {
            w.Show();
        }
        if (w.WindowState == WindowState.Minimized)
        {
            w.WindowState = WindowState.Normal;
        }
        w.Activate();
        w.CopyButton.Focus();
    }

    /// <summary>Places the window near the pointer, clamped to the monitor's
    /// work area.</summary>
    private void PlaceNearPointer()
    {
        var point = System.Windows.Forms.Cursor.Position;
        var work = Screen.FromPoint(point).WorkingArea;
        // Cursor and work area are in device pixels, while Left, Top, Width and Height are in
        // DIPs; at 125% a pointer at 1000 becomes 800.
        var dpi = VisualTreeHelper.GetDpi(this);
        double scaleX = dpi.DpiScaleX, scaleY = dpi.DpiScaleY;
        double desiredLeft = point.X / scaleX + 16;
        double desiredTop = point.Y / scaleY + 16;
        // Clamped so the window stays inside the work area, with the left and top edges winning if
        // it is larger.
        Left = Math.Max(work.Left / scaleX, Math.Min(desiredLeft, work.Right / scaleX - Width));
        Top = Math.Max(work.Top / scaleY, Math.Min(desiredTop, work.Bottom / scaleY - Height));
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(ResultBox.Text);
        }
        catch (Exception)
        {
            // The clipboard can be locked briefly by other programs; say so
            // instead of failing silently.
            CopiedText.Text = "The clipboard is busy. Try again.";
            CopiedText.Foreground = (System.Windows.Media.Brush)FindResource("Brush.Error");
            return;
        }
        CopiedText.Foreground = (System.Windows.Media.Brush)FindResource("Brush.Success");
        CopiedText.Text = "Copied";
        // Give the user a beat to see it landed before the window closes.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            Close();
        };
        timer.Start();
    }

    private async void Replace_Click(object sender, RoutedEventArgs e)
    {
        if (_replace is null)
        {
            return;
        }
        // Hide first so the editor gets focus back before the result is pasted.
        var replace = _replace;
        var text = ResultBox.Text;
        // Disabled so a second click can't paste twice while the await runs.
        ReplaceButton.IsEnabled = false;
        Hide();
        await replace(text);
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
