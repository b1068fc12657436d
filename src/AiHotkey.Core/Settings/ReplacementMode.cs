namespace AiHotkey.Core.Settings;

/// <summary>
/// How a hotkey action delivers its result.
/// </summary>
public enum ReplacementMode
{
    /// <summary>
    /// Numeric values follow declaration order, so reordering changes what any stored number means.
    /// </summary>
    AutoReplace,
    Preview,
    ClipboardOnly,
    ShowResult,
    Automatic
}
