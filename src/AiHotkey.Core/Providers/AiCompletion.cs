namespace AiHotkey.Core.Providers;

/// <summary>
/// What a provider answered, before any cleaning: the caller decides what a truncated or empty
/// reply means, so the provider only reports it.
/// </summary>
/// <param name="Text">The reply text, empty when the model gave none.</param>
/// <param name="Truncated">True when the reply stopped at the output-token limit.</param>
/// <param name="Model">The model the provider says answered, when it says.</param>
/// <param name="CostUsd">The request's cost as the provider reported it, or null when it reported none.</param>
public sealed record AiCompletion(string Text, bool Truncated, string? Model, decimal? CostUsd = null);
