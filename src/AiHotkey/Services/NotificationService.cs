using System.ComponentModel;
using System.Windows.Forms;
using AiHotkey.Core.Licensing;

namespace AiHotkey.Services;

/// <summary>
/// Tray icon, tooltip, balloons, and the timed blink/error states.
/// </summary>
public sealed class NotificationService : IDisposable
{
    /// <summary>
    /// Owns the tray icon and the context menu built in the constructor; both are disposed in
    /// Dispose, along with the current icon set.
    /// </summary>
    private readonly NotifyIcon _tray;
    /// <summary>
    /// Replaced (and the old set disposed) by SetTaskbarTheme, so never cache an icon from it
    /// across a theme change.
    /// </summary>
    private TrayIcons _icons;
    private readonly int _iconSize;
    /// <summary>
    /// Starts true to match the dark icon set built in the constructor, so the first
    /// SetTaskbarTheme(true) does nothing.
    /// </summary>
    private bool _taskbarDark;
    private static readonly TimeSpan ErrorStateDuration = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Returns the tray from Error to Ready after ErrorStateDuration, unless another state has
    /// replaced Error by then.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _errorReset;

    // Blink = a quick two-frame pulse that acknowledges a press made while busy.
    private readonly System.Windows.Threading.DispatcherTimer _blink;
    private readonly ToolStripMenuItem _enableItem;
    private readonly ToolStripMenuItem _hotkeysItem;
    private readonly ToolStripMenuItem _cancelItem;
    private TrayState _state;
    private int _blinkTicks;
    /// <summary>
    /// Null until ApplyTheme runs; SetHotkeys colors new submenu rows only once a palette exists.
    /// </summary>
    private TrayMenuColors? _palette;
    private string _hotkeyText = "";
    /// <summary>
    /// Defaults of 1 give the single-hotkey texts until SetHotkeys reports the real counts.
    /// </summary>
    private int _hotkeyCount = 1;
    private int _liveCount = 1;
    private string _processingText = "Rewriting…";
    private string _licenseText = "";

    public NotificationService()
    {
        // Tray icons are rendered at the device's small-icon size (at least 16 px).
        _iconSize = Math.Max(16, SystemInformation.SmallIconSize.Width);
        _icons = new TrayIcons(_iconSize, dark: true);
        _taskbarDark = true;

        var menu = new ContextMenuStrip();
        // Settings sits at the top in bold; a left click on the tray opens it too.
        var settingsItem = new ToolStripMenuItem("&Settings…", null, (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty));
        settingsItem.Font = new Font(settingsItem.Font, System.Drawing.FontStyle.Bold);
        _enableItem = new ToolStripMenuItem("&Enable hotkey", null, (_, _) => ToggleEnabledRequested?.Invoke(this, EventArgs.Empty));
        // Only meaningful with several hotkeys: a quick on/off without opening
        // Settings. Hidden with a single hotkey, where "Enable hotkey" is the same thing.
        _hotkeysItem = new ToolStripMenuItem("&Hotkeys") { Visible = false };
        // Only meaningful mid-rewrite; hidden otherwise so the menu stays quiet.
        _cancelItem = new ToolStripMenuItem("&Cancel current rewrite", null, (_, _) => CancelRequested?.Invoke(this, EventArgs.Empty)) { Visible = false };
        menu.Items.AddRange(new ToolStripItem[]
        {
            settingsItem,
            _enableItem,
            _hotkeysItem,
            _cancelItem,
            new ToolStripSeparator(),
            new ToolStripMenuItem("&License…", null, (_, _) => LicenseRequested?.Invoke(this, EventArgs.Empty)),
            new ToolStripMenuItem("Open &log folder", null, (_, _) => OpenLogsRequested?.Invoke(this, EventArgs.Empty)),
            new ToolStripSeparator(),
            new ToolStripMenuItem("E&xit", null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty)),
        });

        _tray = new NotifyIcon
        {
            Icon = _icons[TrayState.Ready],
            Text = "AI Hotkey",
            ContextMenuStrip = menu,
            Visible = true,
        };
        // A left click opens Settings directly; a right click falls through to the
        // ContextMenuStrip.
        _tray.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                SettingsRequested?.Invoke(this, EventArgs.Empty);
        };
        _tray.BalloonTipClicked += (_, _) => BalloonClicked?.Invoke(this, EventArgs.Empty);

        _errorReset = new() { Interval = ErrorStateDuration };
        _errorReset.Tick += (_, _) =>
        {
            // One-shot: stopped on its first tick, so the Error state is cleared at most once per
            // SetState(Error).
            _errorReset.Stop();
            // Any state set during the wait, such as Processing from a new press, is left alone.
            if (_state == TrayState.Error) SetState(TrayState.Ready);
        };

        _blink = new() { Interval = TimeSpan.FromMilliseconds(150) };
        _blink.Tick += (_, _) =>
        {
            // Six ticks of 150 ms give about 0.9 s, alternating the current state's icon with the
            // Ready icon three times.
            _blinkTicks--;
            _tray.Icon = _blinkTicks % 2 == 0 ? _icons[_state] : _icons[TrayState.Ready];
            if (_blinkTicks <= 0)
            {
                _blink.Stop();
                // The final frame always lands on the current state's icon, even if the state
                // changed mid-blink.
                _tray.Icon = _icons[_state];
            }
        };
    }

    public event EventHandler? SettingsRequested;
    public event EventHandler? LicenseRequested;
    public event EventHandler? ToggleEnabledRequested;
    public event EventHandler<string>? ToggleHotkeyRequested;
    public event EventHandler? CancelRequested;
    public event EventHandler? OpenLogsRequested;
    public event EventHandler? ExitRequested;
    public event EventHandler? BalloonClicked;
    public TrayState State => _state;

    /// <summary>
    /// Adopt `dark` tray glyphs. Does nothing when the theme is unchanged;
    /// otherwise the icon set is rebuilt and the old one disposed.
    /// </summary>
    public void SetTaskbarTheme(bool dark)
    {
        if (dark == _taskbarDark) return;
        // The old set is disposed only after the tray holds an icon from the new set, so the tray
        // never shows a disposed icon.
        var previous = _icons;
        _icons = new TrayIcons(_iconSize, dark);
        _taskbarDark = dark;
        _tray.Icon = _icons[_state];
        previous.Dispose();
    }

    /// <summary>
    /// Re-skin the tray menu, including the Hotkeys submenu, for a light or dark palette.
    /// </summary>
    public void ApplyTheme(bool dark)
    {
        var palette = new TrayMenuColors(dark);
        // Rounded edges are off so the corners take the palette's background.
        _tray.ContextMenuStrip!.Renderer = new ToolStripProfessionalRenderer(palette) { RoundedEdges = false };
        _tray.ContextMenuStrip.BackColor = palette.MenuBackground;
        _tray.ContextMenuStrip.ForeColor = palette.Text;

        foreach (ToolStripItem item in _tray.ContextMenuStrip.Items)
        {
            ApplyColors(item, palette);
        }

        // The submenu rows are not in ContextMenuStrip.Items, so they are colored in a separate
        // pass.
        foreach (ToolStripItem item in _hotkeysItem.DropDownItems)
        {
            ApplyColors(item, palette);
        }

        _hotkeysItem.DropDown.BackColor = palette.MenuBackground;
        // Kept so rows that SetHotkeys adds later get the same colors.
        _palette = palette;
    }

    /// <summary>
    /// Dropdown panels are standalone ToolStrips; giving each item the
    /// renderer's colors by hand keeps the sub-panel readable.
    /// </summary>
    private static void ApplyColors(ToolStripItem item, TrayMenuColors palette)
    {
        item.BackColor = palette.MenuBackground;
        item.ForeColor = palette.Text;
    }

    public void SetState(TrayState state)
    {
        _state = state;
        _tray.Icon = _icons[state];
        _cancelItem.Visible = state == TrayState.Processing;
        if (state == TrayState.Error)
        {
            // Stop then Start restarts the countdown, so a fresh error gets the full
            // ErrorStateDuration.
            _errorReset.Stop();
            _errorReset.Start();
        }
        UpdateTooltip();
    }

    /// <summary>Show the configured hotkey in the tooltip and menu, and reflect
    /// whether hotkeys are enabled. <paramref name="hotkeyText"/> is the first
    /// enabled hotkey's text (see <see cref="SetHotkeys"/> for the several-hotkey rows).</summary>
    public void SetHotkeyInfo(string hotkeyText, bool enabled)
    {
        _hotkeyText = hotkeyText;
        _enableItem.Checked = enabled;
        // With several hotkeys the capture string no longer applies (each has
        // its own), so the toggle drops it; the tooltip summarizes instead.
        _enableItem.Text = _hotkeyCount > 1
            ? "&Enable hotkeys"
            : enabled ? $"&Enable hotkey ({hotkeyText})" : "&Enable hotkey";
        // Don't second-guess an in-flight rewrite finishing.
        if (!enabled && _state == TrayState.Ready) SetState(TrayState.Disabled);
        else if (enabled && _state == TrayState.Disabled) SetState(TrayState.Ready);
        else UpdateTooltip();
    }

    /// <summary>The registered hotkeys for the tray's Hotkeys submenu (it shows
    /// only with more than one), with the tooltip's live-hotkey count.</summary>
    public void SetHotkeys(IReadOnlyList<TrayHotkey> hotkeys, int liveCount)
    {
        // Rebuilt from scratch on each call; the old rows and their handlers are dropped.
        _hotkeyCount = hotkeys.Count;
        _liveCount = liveCount;
        _hotkeysItem.DropDownItems.Clear();
        _hotkeysItem.Visible = hotkeys.Count > 1;
        foreach (var hotkey in hotkeys)
        {
            // Pro hotkeys sit below the first entry behind a divider.
            if (hotkey.IsPro && _hotkeysItem.DropDownItems.Count == 1)
                _hotkeysItem.DropDownItems.Add(new ToolStripSeparator());

            // Copied into a local so each row's click handler raises the id of its own hotkey.
            var id = hotkey.Id;
            // A single '&' marks a mnemonic in WinForms menus, so it is doubled to show a literal
            // ampersand in the label.
            var item = new ToolStripMenuItem(hotkey.Label.Replace("&", "&&"), null, (_, _) => ToggleHotkeyRequested?.Invoke(this, id))
            {
                Checked = hotkey.Checked,
                Enabled = hotkey.Available,
            };
            if (_palette is not null) ApplyColors(item, _palette);
            _hotkeysItem.DropDownItems.Add(item);
        }
        UpdateTooltip();
    }

    public void SetProcessingText(string text)
    {
        _processingText = text;
        UpdateTooltip();
    }

    /// <summary>Tray tooltip line for the license - empty for a full license, so
    /// nothing clutters up for anyone who isn't on trial or grace.</summary>
    public void SetLicenseInfo(LicenseState state)
    {
        _licenseText = state.Status == LicenseStatus.Licensed ? "" : state.Describe();
        UpdateTooltip();
    }

    /// <summary>A brief icon blink: no balloon, no sound.</summary>
    public void Pulse()
    {
        // An even count makes the blink end on the state's own icon; a press during a blink
        // restarts the count at 6.
        _blinkTicks = 6;
        _blink.Start();
    }

    public void Notify(string title, string message, NotificationKind kind = NotificationKind.Info)
    {
        var icon = kind switch
        {
            NotificationKind.Warning => ToolTipIcon.Warning,
            NotificationKind.Error => ToolTipIcon.Error,
            _ => ToolTipIcon.Info,
        };
        // The balloon body is capped at 250 characters, ellipsis included.
        _tray.ShowBalloonTip(5000, title, Trim(message, 250), icon);
        if (kind == NotificationKind.Error)
            SetState(TrayState.Error);
    }

    private void UpdateTooltip()
    {
        // Processing, Error and Disabled outrank the Ready variants; the live count shows instead
        // of the hotkey text when more than one hotkey is live.
        var line = _state switch
        {
            TrayState.Processing => _processingText,
            TrayState.Error => "Last rewrite failed",
            TrayState.Disabled => _hotkeyCount > 1 ? "Hotkeys disabled" : "Hotkey disabled",
            _ when _liveCount > 1 => $"Ready ({_liveCount} hotkeys)",
            _ => !string.IsNullOrEmpty(_hotkeyText) ? $"Ready ({_hotkeyText})" : "Ready",
        };
        var tip = $"AI Hotkey: {line}";
        if (_licenseText.Length > 0) tip = $"{tip}\n{_licenseText}";
        // NotifyIcon.Text throws when given more than 127 characters, so the tooltip is cut to
        // that length, ellipsis included.
        _tray.Text = Trim(tip, 127);
    }

    private static string Trim(string s, int max) =>
        s.Length <= max ? s : string.Concat(s.AsSpan(0, max - 1), "…");

    public void Dispose()
    {
        _errorReset.Stop();
        _blink.Stop();
        _tray.Visible = false;
        // NotifyIcon leaves its menu undisposed, and a menu item leaves the font it was given.
        var menu = _tray.ContextMenuStrip!;
        var bold = menu.Items[0].Font;
        _tray.Dispose();
        menu.Dispose();
        bold.Dispose();
        _icons.Dispose();
    }
}
