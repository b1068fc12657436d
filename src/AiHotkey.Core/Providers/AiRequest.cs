namespace AiHotkey.Core.Providers;

/// <summary>
/// One completion request as every provider receives it: the provider decides only how these
/// fields travel on its own wire, never what they say.
/// </summary>
/// <param name="SystemPrompt">The instructions, style and injection guard.</param>
/// <param name="UserMessage">The delimited source text.</param>
/// <param name="MaxOutputTokens">The reply budget; a reply that hits it comes back truncated.</param>
/// <param name="ServiceTier">The tier's wire value, or null for Standard so no tier field is sent.</param>
public sealed record AiRequest(string SystemPrompt, string UserMessage, int MaxOutputTokens, string? ServiceTier = null);
