using AiHotkey.Core.Settings;

namespace AiHotkey.Core.Prompting;

/// <summary>
/// Moves never-edited copies of older shipped prompts to the current wording when settings load.
/// A copy counts as never edited only when its text and result mode equal a shipped version
/// exactly; anything the user touched is theirs and stays.
/// </summary>
public static class PromptUpgrade
{
    /// <summary>Upgrades each action in place; true when any changed, so the caller can save.</summary>
    public static bool Apply(AppSettings settings)
    {
        bool changed = false;
        foreach (HotkeyAction action in settings.Actions)
        {
            string instructions = action.RewriteInstructions, style = action.WritingStyle;
            ReplacementMode mode = action.ReplacementMode;
            if (action.TemplateId is not null
                && Templates.PreviousVersions.TryGetValue(action.TemplateId, out var versions)
                && Templates.Find(action.TemplateId) is { } current
                && versions.Any(v => v.ReplacementMode == action.ReplacementMode
                    && DefaultPrompts.Same(v.Instructions, action.RewriteInstructions)
                    && DefaultPrompts.Same(v.WritingStyle, action.WritingStyle)))
            {
                action.RewriteInstructions = current.Instructions;
                action.WritingStyle = current.WritingStyle;
                action.ReplacementMode = current.ReplacementMode;
            }

            action.RewriteInstructions = DefaultPrompts.Upgrade(action.RewriteInstructions, DefaultPrompts.PreviousRewriteInstructions, DefaultPrompts.RewriteInstructions);
            action.WritingStyle = DefaultPrompts.Upgrade(action.WritingStyle, DefaultPrompts.PreviousWritingStyles, DefaultPrompts.WritingStyle);
            changed |= instructions != action.RewriteInstructions || style != action.WritingStyle || mode != action.ReplacementMode;
        }
        return changed;
    }
}
