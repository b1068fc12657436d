/*
 * Holds one configurable hotkey action: its display text, the template it came from, the provider
 * and model that run it, output and timeout limits, and how the result replaces text. Actions
 * built from a template copy its text and mode but leave the hotkey unset.
 */
using System.Text.Json.Serialization;
using AiHotkey.Core.Providers;
using AiHotkey.Core.Prompting;

namespace AiHotkey.Core.Settings;

public sealed class HotkeyAction
{
    public string Id { get; set; } = NewId();
    public string Name { get; set; } = "";          // display name
    public string Description { get; set; } = "";   // optional explanation
    public bool Enabled { get; set; } = true;

    public string TemplateId { get; set; }

    public string ProviderId { get; set; } = ProviderIds.OpenAI;
    public string Model { get; set; } = "";

    /// <summary>
    /// The default is the enum's zero-valued member.
    /// </summary>
    public ServiceTier ServiceTier { get; set; } = default;

    public int MaxOutputTokens { get; set; } = 4096;
    public int TimeoutSeconds { get; set; } = ProviderDescriptor.StandardTimeoutSeconds;

    public HotkeySetting? Hotkey { get; set; }
    public ReplacementMode ReplacementMode { get; set; }

    public string RewriteInstructions { get; set; } = "";
    public string WritingStyle { get; set; } = "";

    /// <summary>Not written to or read from JSON.</summary>
    [JsonIgnore]
    public bool NeedsAttention { get; set; }

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so every new action, including ones from
    /// FromTemplate, gets a fresh Id.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N");
    /// <summary>
    /// A shallow copy: the Hotkey reference, if its type is a class, is shared with the source.
    /// </summary>
    public HotkeyAction Clone() => (HotkeyAction)MemberwiseClone();

    /// <summary>Build an action from a template, using the given provider/model to run it.</summary>
    public static HotkeyAction FromTemplate(HotkeyTemplate t, string providerId, string model) => new()
    {
        Name = t.Name,
        Description = t.Description,
        TemplateId = t.Id,
        Hotkey = null,
        ProviderId = providerId,
        Model = model,
        ReplacementMode = t.ReplacementMode,
        RewriteInstructions = t.Instructions,
        WritingStyle = t.WritingStyle
    };
}
