using System.Text.Json.Serialization;
using AiHotkey.Core.Prompting;
using AiHotkey.Core.Providers;

namespace AiHotkey.Core.Settings;

/// <summary>
/// Everything the user sets, as saved in settings.json. New settings hold one action, the free
/// one, made from <see cref="Templates.Rewrite"/> and bound to Ctrl + Shift + Space.
/// </summary>
public sealed class AppSettings
{
    /// <summary>The hotkey actions in order; the first is the free one, the rest are Pro hotkeys.</summary>
    public List<HotkeyAction> Actions { get; set; } =
    [
        DefaultAction()
    ];

    /// <summary>The first action, the one every licence keeps.</summary>
    [JsonIgnore]
    public HotkeyAction Primary => Actions[0];

    /// <summary>Saved connection settings, keyed by provider id.</summary>
    public Dictionary<string, ProviderSettings> Providers { get; set; } = [];

    /// <summary>Off unregisters every shortcut without losing them.</summary>
    public bool HotkeysEnabled { get; set; } = true;

    /// <summary>How long the copy of the selection may take before it counts as nothing copied.</summary>
    public int CopyTimeoutMs { get; set; } = 3000;

    /// <summary>Longer selections are refused before any model call.</summary>
    public int MaxSelectionChars { get; set; } = 20000;

    /// <summary>Puts the user's own clipboard back after the paste.</summary>
    public bool RestoreClipboard { get; set; } = true;

    /// <summary>How long the target gets to read the paste before the clipboard is restored.</summary>
    public int RestoreClipboardDelayMs { get; set; } = 300;

    public bool ShowProcessingIndicator { get; set; } = true;

    public AppearanceMode Appearance { get; set; } = AppearanceMode.MatchWindows;

    /// <summary>Debug lines in the log; see <see cref="Logging.ILog.DiagnosticsEnabled"/>.</summary>
    public bool DiagnosticsEnabled { get; set; }

    private static HotkeyAction DefaultAction()
    {
        var action = HotkeyAction.FromTemplate(Templates.Rewrite, ProviderIds.OpenAI, "");
        action.Hotkey = new HotkeySetting(HotkeyModifiers.Control | HotkeyModifiers.Shift, 0x20);
        return action;
    }
}
