using AiHotkey.Core.Settings;

namespace AiHotkey.Core.Prompting;

/// <summary>
/// Реализация шаблона горячей клавиши
/// </summary>
public sealed record HotkeyTemplate(
    string Id,
    string Name,
    string Description,
    string Instructions,
    string WritingStyle,
    ReplacementMode ReplacementMode
);
