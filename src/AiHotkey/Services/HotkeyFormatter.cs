using System.Windows.Input;
using AiHotkey.Core.Settings;

namespace AiHotkey.Services;

/// <summary>Human readable shortcut names: "Ctrl + Shift + Space".</summary>
public static class HotkeyFormatter
{
    /// <summary>Modifiers come first, in the order people read them.</summary>
    public static string Format(HotkeySetting? hotkey)
    {
        // A null hotkey renders as "(none)" instead of throwing, so unbound actions can still be
        // listed.
        if (hotkey is null)
        {
            return "(none)";
        }

        var parts = new List<string>();
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Control))
        {
            parts.Add("Ctrl");
        }

        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Alt))
        {
            parts.Add("Alt");
        }

        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Shift))
        {
            parts.Add("Shift");
        }

        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Windows))
        {
            parts.Add("Win");
        }

        // The key always comes last, after any modifiers in Ctrl, Alt, Shift, Win order.
        // Control|Shift with Space gives "Ctrl + Shift + Space".
        parts.Add(KeyName(hotkey.VirtualKey));
        return string.Join(" + ", parts);
    }

    public static string KeyName(int virtualKey)
    {
        // A virtual key with no WPF equivalent comes back as Key.None and is shown as its raw code
        // in hex, padded to at least two digits.
        var key = KeyInterop.KeyFromVirtualKey(virtualKey);

        // Avoids leaking enum identifiers like "OemQuotes" into the UI.
        return key switch
        {
            >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(),
            >= Key.NumPad0 and <= Key.NumPad9 => $"Num {key - Key.NumPad0}",
            Key.Space => "Space",
            Key.Enter => "Enter",
            Key.Back => "Backspace",
            Key.PageDown => "Page Down",
            Key.PageUp => "Page Up",
            Key.CapsLock => "Caps Lock",

            // OEM keys by what they are printed as, since that is what the user sees.
            Key.OemPlus => "=",
            Key.OemMinus => "-",
            Key.OemComma => ",",
            Key.OemPeriod => ".",
            Key.OemQuestion => "/",
            Key.OemSemicolon => ";",
            Key.OemQuotes => "'",
            Key.OemOpenBrackets => "[",
            Key.OemCloseBrackets => "]",
            Key.OemPipe => "\\",
            Key.OemTilde => "`",
            Key.None => $"0x{virtualKey:X2}",
            _ => key.ToString(),
        };
    }

    /// <summary>Modifier keys are not valid as the key part of a shortcut.</summary>
    public static bool IsModifierKey(Key key) => key
        is Key.LeftCtrl or Key.RightCtrl
        or Key.LeftAlt or Key.RightAlt
        or Key.LeftShift or Key.RightShift
        or Key.LWin or Key.RWin;
}
