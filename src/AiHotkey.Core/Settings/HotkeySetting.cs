namespace AiHotkey.Core.Settings;

/// <summary>
/// One shortcut: modifiers plus a Windows virtual-key code. A record, so two settings with the same
/// keys are equal and a shortcut already held can be found by value.
/// </summary>
public sealed record HotkeySetting(HotkeyModifiers Modifiers, int VirtualKey)
{
    /// <summary>Shift, Ctrl, Alt and Win virtual keys, generic and left/right, which cannot be the key part.</summary>
    private static readonly int[] ModifierKeys = [0x10, 0x11, 0x12, 0x5B, 0x5C, 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5];

    /// <summary>
    /// Ctrl, Alt or Win plus one non-modifier key. Shift alone is not enough, since Shift plus a key
    /// is ordinary typing that a system-wide shortcut would swallow.
    /// </summary>
    public bool IsValid =>
        (Modifiers & (HotkeyModifiers.Control | HotkeyModifiers.Alt | HotkeyModifiers.Windows)) != 0
        && VirtualKey is > 0 and < 0xFF
        && !ModifierKeys.Contains(VirtualKey);
}
