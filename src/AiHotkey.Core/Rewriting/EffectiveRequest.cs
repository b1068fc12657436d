using AiHotkey.Core.Prompting;
using AiHotkey.Core.Providers;
using AiHotkey.Core.Settings;

namespace AiHotkey.Core.Rewriting;

/// <summary>
/// One action's settings merged with its provider's saved connection: what a rewrite actually
/// sends. Built in one place so the hotkey, the Test button and model listing agree.
/// </summary>
public sealed record EffectiveRequest
{
    public required string ActionName { get; init; }
    public required string ProviderId { get; init; }
    public required string Model { get; init; }
    public required string BaseUrl { get; init; }
    public required bool AllowInsecureHttp { get; init; }
    public required ServiceTier ServiceTier { get; init; }
    public required int TimeoutSeconds { get; init; }
    public required int MaxOutputTokens { get; init; }
    public required string Instructions { get; init; }
    public required string WritingStyle { get; init; }

    /// <summary>True for templates whose source is material to process rather than text to rewrite.</summary>
    public required bool TaskNeutralWording { get; init; }

    /// <summary>
    /// The request for <paramref name="action"/>: its own model, else the provider's saved one; the
    /// saved connection, else the provider's defaults; the tier this model honours; and the
    /// built-in wording wherever the action's is blank.
    /// </summary>
    public static EffectiveRequest For(AppSettings settings, HotkeyAction action)
    {
        ProviderSettings provider = settings.Providers.TryGetValue(action.ProviderId, out var saved)
            ? saved
            : ProviderRegistry.CreateDefaultSettings(action.ProviderId);
        string model = string.IsNullOrWhiteSpace(action.Model) ? provider.Model : action.Model;
        ServiceTier tier = ServiceTiers.Resolve(action.ProviderId, model, action.ServiceTier);
        return new EffectiveRequest
        {
            ActionName = action.Name,
            ProviderId = action.ProviderId,
            Model = model,
            BaseUrl = provider.BaseUrl,
            AllowInsecureHttp = provider.AllowInsecureHttp,
            ServiceTier = tier,
            // Flex waits in the provider's queue, far longer than any normal request.
            TimeoutSeconds = tier == ServiceTier.Flex ? ServiceTiers.FlexTimeoutSeconds : provider.TimeoutSeconds,
            MaxOutputTokens = action.MaxOutputTokens,
            Instructions = string.IsNullOrWhiteSpace(action.RewriteInstructions) ? DefaultPrompts.RewriteInstructions : action.RewriteInstructions,
            WritingStyle = string.IsNullOrWhiteSpace(action.WritingStyle) ? DefaultPrompts.WritingStyle : action.WritingStyle,
            TaskNeutralWording = action.TemplateId is Templates.SummarizeId or Templates.ActionsId,
        };
    }
}
