namespace AiHotkey.Core.Providers;

/// <summary>
/// The processing tiers a model exposes, and which of them a provider will honor. API keys are shared
/// across tiers, so the tier is the whole knob: nothing fancier (Batch, caching) applies to a
/// synchronous rewrite, where the user is waiting far too long to want it.
///
/// The capability list lives here rather than in the UI so the settings window and the request path
/// agree on it, and so it is testable; `ProviderRegistry` owns everything else about a provider and
/// this is the one fact that varies request by request (a model can appear on a provider only for some
/// snapshots).
/// </summary>
public static class ServiceTiers
{
    /// <summary>How long a flex request may wait for capacity.</summary>
    public const int FlexTimeoutSeconds = 900;

    /// <summary>OpenAI's flex models, matched by prefix.</summary>
    private static readonly string[] OpenAiFlexModels =
    [
        "gpt-6-", "gpt-5.6-", "gpt-5.5", "gpt-5.4", "gpt-5.2", "gpt-5.1", "gpt-5", "o3", "o4-mini"
    ];

    /// <summary>Priority processing ships starting with gpt-5.6.</summary>
    private static readonly string[] OpenAiPriorityModels = ["gpt-5.6-"];

    /// <summary>
    /// Every provider offers Standard, so a model this switch does not recognize still gets one
    /// usable tier. The list is rebuilt on each call because it depends on the model, not just the
    /// provider.
    /// </summary>
    public static IReadOnlyList<ServiceTier> Available(string providerId, string model)
    {
        // A null model becomes empty and matches no prefix. Trimming and lowercasing let
        // "GPT-5.4-mini " match the "gpt-5.4" prefix.
        var m = (model ?? "").Trim().ToLowerInvariant();
        switch (providerId)
        {
            // OpenAI is the only provider with per-model fan-out today.
            case ProviderIds.OpenAI:
                // Standard always comes first. Flex and Priority are added only when the model
                // starts with one of the listed prefixes; for example, "o3-pro" gets Flex but not
                // Priority.
                return [ServiceTier.Standard,
                    .. OpenAiFlexModels.Any(m.StartsWith) ? new[] { ServiceTier.Flex } : [],
                    .. OpenAiPriorityModels.Any(m.StartsWith) ? new[] { ServiceTier.Priority } : []];

            // All Text Generation models of the live generation accept every self-serve tier today.
            case ProviderIds.Gemini:
                // Gemini gets the same list whatever the model string is, even an empty one.
                return [ServiceTier.Standard, ServiceTier.Flex, ServiceTier.Priority];

            // Priority processing, but no flex tier.
            case ProviderIds.Xai:
                return [ServiceTier.Standard, ServiceTier.Priority];

            // OpenRouter is a pass-through: the tier follows the routed provider's rules.
            case ProviderIds.OpenRouter:
                // The full list is offered without checking the model, so whether the tier is
                // honored is left to the routed provider.
                return [ServiceTier.Standard, ServiceTier.Flex, ServiceTier.Priority];

            // An unknown or empty provider id gets Standard only, so Resolve turns any saved Flex
            // or Priority into Standard.
            default:
                return [ServiceTier.Standard];
        }
    }

    /// <summary>The tier a request actually goes out on: the saved choice wherever this model supports
    /// it, otherwise Standard. Falling back silently is what keeps a saved "Flex" harmless after Auto
    /// switches the model for capacity reasons, while the Settings page stays honest because it edits
    /// this same list.</summary>
    public static ServiceTier Resolve(string providerId, string model, ServiceTier chosen)
        => Available(providerId, model).Contains(chosen) ? chosen : ServiceTier.Standard;

    /// <summary>Tier names where the provider spells them lowercase; Standard sends no tier at all.</summary>
    public static string? WireValue(ServiceTier tier) => tier switch
    {
        ServiceTier.Flex => "flex",
        ServiceTier.Priority => "priority",
        _ => null,
    };

    /// <summary>True when a failure is the tier's queue, not the request: a 429/503, or the
    /// service's capacity wording in the error detail.</summary>
    public static bool IsFlexCapacityError(AiProviderException ex) =>
        ex.StatusCode is 429 or 503
        || (ex.Detail?.Contains("capacity", StringComparison.OrdinalIgnoreCase) ?? false)
        || (ex.Detail?.Contains("resource unavailable", StringComparison.OrdinalIgnoreCase) ?? false);
}
