using System.Runtime.InteropServices;
using System.Windows.Interop;
using AiHotkey.Core.Logging;
using AiHotkey.Core.Settings;
using AiHotkey.Native;

namespace AiHotkey.Services;

public sealed record HotkeyRegistrationResult(bool Success, string? Error)
{
    public static readonly HotkeyRegistrationResult Ok = new(true, null);
}

/// <summary>
/// Owns the system wide hotkeys. Registration goes through a window we create ourselves
/// (RegisterHotKey puts WM_HOTKEY on that window's message queue), so the hotkeys work
/// without the app ever showing a window, and the message pump is the WPF one, which on
/// the UI thread lets Pressed handlers touch the UI directly.
/// </summary>
public sealed class HotkeyService : IDisposable
{
    /// <summary>
    /// Hotkey ids count up from here, one per valid action. Application hotkey ids must stay within
    /// 0x0000 to 0xBFFF.
    /// </summary>
    private const int FirstHotkeyId = 0x1000;
    /// <summary>
    /// Below FirstHotkeyId, so a probe never reuses the id of a live registration.
    /// </summary>
    private const int ProbeId = 0x0A18;

    private readonly ILog _log;
    private readonly HwndSource _window;
    private List<Registration> _registered = new();
    private List<Registration>? _suspended;

    public HotkeyService(ILog log)
    {
        _log = log;
        _window = new HwndSource(new HwndSourceParameters("AIHotkey.HotkeySink")
        {
            // HWND_MESSAGE parent makes this a message-only window: not drawable, ever.
            ParentWindow = NativeMethods.HWND_MESSAGE,
            WindowStyle = 0,
        });
        _window.AddHook(WndProc);
    }

    /// <summary>A registered shortcut was pressed. The argument is the action's id.</summary>
    public event EventHandler<string>? Pressed;

    public bool IsRegistered => _registered.Count > 0;

    public int RegisteredCount => _registered.Count;

    public HotkeySetting? RegisteredShortcut(string actionId) => _registered.FirstOrDefault(r => r.ActionId == actionId)?.Hotkey;

    /// <summary>
    /// Tries to register every action's hotkey. An action whose hotkey fails to register is
    /// left unregistered and reported; actions can always still be run from the tray menu.
    /// The returned results are keyed by action id.
    /// </summary>
    public IReadOnlyDictionary<string, HotkeyRegistrationResult> RegisterAll(IEnumerable<HotkeyAction> actions, string? requiredActionId = null)
    {
        // Taken before anything is released. While suspended, the suspended list is what the user
        // really has bound, and it is the fallback restored below.
        var remembered = _suspended ?? _registered;
        _suspended = null;

        // The old shortcuts are released first, so an action that keeps its shortcut does not
        // collide with its own earlier registration.
        UnregisterInternal();

        var results = new Dictionary<string, HotkeyRegistrationResult>();
        var registered = new List<Registration>();
        var nextId = FirstHotkeyId;

        foreach (var action in actions)
        {
            var hotkey = action.Hotkey;
            if (hotkey is null || !hotkey.IsValid)
            {
                results[action.Id] = new HotkeyRegistrationResult(false, "A shortcut needs Ctrl, Alt or Win plus one other key.");
                continue;
            }

            // An id is used up even when registration fails, so ids can have gaps.
            var id = nextId++;
            if (TryRegister(id, hotkey, out var error))
            {
                registered.Add(new Registration(id, action.Id, action.Name, hotkey));
                results[action.Id] = HotkeyRegistrationResult.Ok;
                _log.Info($"Hotkey registered: {action.Name} ({HotkeyFormatter.Format(hotkey)})");
            }
            else
            {
                results[action.Id] = new HotkeyRegistrationResult(false, error);
                _log.Warn($"Could not register hotkey {action.Name} ({HotkeyFormatter.Format(hotkey)}): {error}");
            }
        }

        // If the action whose shortcut is being changed could not register, leave the
        // previous shortcut alive rather than going dark.
        if (requiredActionId is not null && results.TryGetValue(requiredActionId, out var required) && !required.Success)
        {
            // Releases the partly built new set so its combinations and ids are free before the
            // old ones are taken again.
            foreach (var r in registered)
            {
                NativeMethods.UnregisterHotKey(_window.Handle, r.Id);
            }

            // Anything that fails to register again is dropped without a report. The returned
            // results still describe the attempted new set.
            _registered = RegisterAgain(remembered);
            return results;
        }

        _registered = registered;
        return results;
    }

    public void Unregister()
    {
        UnregisterInternal();
        // Also drops any suspended set, so a later Resume does nothing.
        _suspended = null;
    }

    /// <summary>
    /// Checks whether a shortcut can be taken, without permanently keeping it. Used when
    /// the user presses a key combination while choosing a shortcut, to say why it is not
    /// going to work, inside the form rather than as a popup. A shortcut already held by
    /// this app is fine for its own action and reported as taken for any other.
    /// </summary>
    public HotkeyRegistrationResult Probe(HotkeySetting hotkey, string? forActionId = null)
    {
        if (!hotkey.IsValid)
        {
            return new HotkeyRegistrationResult(false, "A shortcut needs Ctrl, Alt or Win plus one other key.");
        }

        // While suspended, _registered is empty, so the suspended list is what counts as held.
        var existing = (_suspended ?? _registered).FirstOrDefault(r => r.Hotkey == hotkey);
        if (existing is not null)
        {
            // Without an action id, a combination this app already holds is reported as usable.
            if (existing.ActionId != forActionId && forActionId is not null)
            {
                return new HotkeyRegistrationResult(false, "Already used by '" + existing.Name + "'.");
            }

            return HotkeyRegistrationResult.Ok;
        }

        // The combination is released again at once. Only whether Windows accepts it matters.
        if (TryRegister(ProbeId, hotkey, out var error))
        {
            NativeMethods.UnregisterHotKey(_window.Handle, ProbeId);
            return HotkeyRegistrationResult.Ok;
        }

        return new HotkeyRegistrationResult(false, error);
    }

    /// <summary>
    /// Release the shortcuts while a shortcut is being typed, so the shortcut being entered
    /// does not fire the action it is currently bound to.
    /// </summary>
    public void Suspend()
    {
        // A second Suspend returns here because _registered is already empty, so the first
        // suspended list is kept.
        if (_registered.Count == 0)
        {
            return;
        }

        _suspended = _registered;
        UnregisterInternal();
    }

    public void Resume()
    {
        if (_suspended is null)
        {
            return;
        }

        var remembered = _suspended;
        _suspended = null;
        // Shortcuts taken by another program in the meantime are dropped from the live set.
        _registered = RegisterAgain(remembered);
    }

    private List<Registration> RegisterAgain(IEnumerable<Registration> registrations)
    {
        var registered = new List<Registration>();
        foreach (var r in registrations)
        {
            if (TryRegister(r.Id, r.Hotkey, out _))
            {
                registered.Add(r);
            }
        }

        return registered;
    }

    private bool TryRegister(int id, HotkeySetting hotkey, out string? error)
    {
        // The modifiers go straight through as the Win32 flags. MOD_NOREPEAT stops a held
        // combination from firing repeatedly.
        var modifiers = (uint)hotkey.Modifiers | NativeMethods.MOD_NOREPEAT;

        if (NativeMethods.RegisterHotKey(_window.Handle, id, modifiers, (uint)hotkey.VirtualKey))
        {
            error = null;
            return true;
        }

        var win32Error = Marshal.GetLastWin32Error();
        error = win32Error == NativeMethods.ERROR_HOTKEY_ALREADY_REGISTERED
            ? $"{HotkeyFormatter.Format(hotkey)} is already used by Windows or another application. Choose a different shortcut."
            : $"Windows could not register {HotkeyFormatter.Format(hotkey)}: {new System.ComponentModel.Win32Exception(win32Error).Message}";
        return false;
    }

    private void UnregisterInternal()
    {
        foreach (var registration in _registered)
        {
            NativeMethods.UnregisterHotKey(_window.Handle, registration.Id);
        }

        _registered = new List<Registration>();
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != NativeMethods.WM_HOTKEY)
        {
            return nint.Zero;
        }

        var id = wParam.ToInt32();
        // Ids outside the live set, such as the probe id, are ignored and left unhandled.
        var registration = _registered.FirstOrDefault(r => r.Id == id);
        if (registration is not null)
        {
            handled = true;
            Pressed?.Invoke(this, registration.ActionId);
        }

        return nint.Zero;
    }

    public void Dispose()
    {
        // Hotkeys are released while the window handle is still valid.
        Unregister();
        _window.RemoveHook(WndProc);
        _window.Dispose();
    }

    private sealed record Registration(int Id, string ActionId, string Name, HotkeySetting Hotkey);
}
