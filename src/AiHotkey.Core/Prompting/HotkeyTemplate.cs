using AiHotkey.Core.Settings;

namespace AiHotkey.Core.Prompting;

/// <summary>
/// A built-in hotkey preset, from which a new action takes its name, description, instructions,
/// writing style and result mode.
/// </summary>
public sealed record HotkeyTemplate(
    string Id,
    string Name,
    string Description,
    string Instructions,
    string WritingStyle,
    ReplacementMode ReplacementMode
);
