namespace AiHotkey.Core.Settings;

/// <summary>Modifier keys of a hotkey combination.</summary>
[Flags]
public enum HotkeyModifiers
{
    /// <summary>
    /// Flags: combinations are bitwise ORs, e.g. Control | Shift is 6.
    /// </summary>
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Windows = 8
}
