namespace AiHotkey.Core.Providers;

/// <summary>
/// Provider identifiers used in user configuration and as credential store keys. Values must stay stable across versions;
/// renaming a constant is fine, changing its value invalidates stored credentials and user configuration.
/// </summary>
public static class ProviderIds
{
    /// <summary>
    /// Lowercase ids are the stored form; compare and persist these exact strings.
    /// </summary>
    public const string OpenAI = "openai";
    public const string Anthropic = "anthropic";
    public const string Xai = "xai";
    public const string Gemini = "gemini";
    public const string DeepSeek = "deepseek";
    public const string Mistral = "mistral";
    public const string OpenRouter = "openrouter";
    public const string Together = "together";
    public const string Fireworks = "fireworks";
    public const string Cerebras = "cerebras";
    public const string CometApi = "cometapi";
    public const string OpenAICompatible = "openai-compatible";
    public const string Ollama = "ollama";
}

/// <summary>One chat-completion backend.</summary>
public interface IAiProvider
{
    /// <summary>
    /// One of the ProviderIds values, also used as the credential store key.
    /// </summary>
    string Id { get; }

    /// <summary>Requests a completion; <paramref name="cancellationToken"/> cancellation surfaces as an <see cref="AiProviderException"/> of kind <see cref="AiErrorKind.Cancelled"/>.</summary>
    Task<AiCompletion> CompleteAsync(AiRequest request, CancellationToken cancellationToken);

    /// <summary>Provider model ids.</summary>
    Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken cancellationToken);
}
