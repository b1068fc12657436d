/*
 * Holds the fixed catalogue of AI providers that the settings screen offers, and the lookups over
 * it. Each descriptor pairs display text, default endpoint, model and timeout with a factory
 * delegate that builds the working provider from an HttpClient and a ProviderConnection. The
 * Hosted helper builds the OpenAI-compatible entries: each requires an API key, has a fixed base
 * URL, and creates a HostedCompatibleProvider that is handed its own id. Callers resolve an id
 * with Find, which yields null when nothing matches, or with Get, which throws instead;
 * CreateDefaultSettings turns a descriptor into the starting values for a newly selected provider.
 */
using System.Net.Http;
using AiHotkey.Core.Settings;

namespace AiHotkey.Core.Providers;

/// <summary>
/// Describes a selectable AI provider for the settings screen, and builds it on demand.
/// </summary>
public sealed record ProviderDescriptor(
    string Id,
    string DisplayName,
    string DefaultBaseUrl,
    string DefaultModel,
    ApiKeyRequirement ApiKey,
    bool BaseUrlEditable,
    string Help,
    Func<HttpClient, ProviderConnection, IAiProvider> Create,
    IReadOnlyList<HelpLink>? Links = null,
    // Local inference and locally loaded servers often take far longer than a hosted API.
    int DefaultTimeoutSeconds = ProviderDescriptor.StandardTimeoutSeconds)
{
    /// <summary>
    /// Must be a compile-time constant because it serves as the default value of the
    /// DefaultTimeoutSeconds parameter above. CreateDefaultSettings also falls back to it for an
    /// unknown id. Only the Ollama entry overrides it, with 300 seconds.
    /// </summary>
    public const int StandardTimeoutSeconds = 60;
}

/// <summary>
/// Text is the label the user sees and Url is where it points; a descriptor carries these in Links.
/// </summary>
public sealed record HelpLink(string Text, string Url);

/// <summary>
/// Built-in AI provider catalogue. Providers with their own API get a dedicated class; the
/// hosted OpenAI-compatible providers below are plain configurations — name, endpoint,
/// key link — over one shared class.
/// </summary>
public static class ProviderRegistry
{
    // The model fields are mostly empty: every hosted compatible provider catalogue
    // changes weekly and a pinned name would fail the user for a reason they cannot fix.
    // The settings screen's 'Load models' fetches the choices; 'Custom...' lets power
    // users type any id.
    private static ProviderDescriptor Hosted(string id, string name, string baseUrl,
        string defaultModel, string help, HelpLink link) =>
        new(id, name, baseUrl, defaultModel, ApiKeyRequirement.Required, BaseUrlEditable: false,
            help, (http, c) => new HostedCompatibleProvider(http, c, id), Links: [link]);

    public static IReadOnlyList<ProviderDescriptor> All { get; } =
    [
        Hosted("cometapi", "CometAPI",
            "https://api.cometapi.com/v1", defaultModel: "",
            "One key for models from OpenAI, Anthropic, Google and others (cometapi.com). " +
            "Click 'Load models' to choose a model. CometAPI says it doesn't store your prompts " +
            "or results; it passes each request on to the model's own provider (OpenAI models may " +
            "be served through Azure OpenAI), whose data terms apply.",
            new("cometapi.com", "https://www.cometapi.com/")),

        new("openai", "OpenAI", "https://api.openai.com/v1", "", ApiKeyRequirement.Required,
            false,
            "Uses the OpenAI API with your own API key (platform.openai.com). " +
            "Click 'Load models' to choose a model.",
            (http, c) => new OpenAiProvider(http, c),
            [new("platform.openai.com", "https://platform.openai.com/api-keys")]),

        new("anthropic", "Anthropic Claude", "https://api.anthropic.com/v1", "claude-sonnet-5",
            ApiKeyRequirement.Required, false,
            "Uses the Anthropic API with your own API key (console.anthropic.com).",
            (http, c) => new AnthropicProvider(http, c),
            [new("console.anthropic.com", "https://console.anthropic.com/settings/keys")]),

        new("xai", "xAI Grok", "https://api.x.ai/v1", "grok-4.7", ApiKeyRequirement.Required, false,
            "Uses the xAI API with your own API key (console.x.ai). " +
            "Model names are listed at docs.x.ai. AI Hotkey asks xAI not to store your text.",
            (http, c) => new XaiProvider(http, c),
            [new("console.x.ai", "https://console.x.ai/"),
             new("docs.x.ai", "https://docs.x.ai/developers/models")]),

        new("ollama", "Ollama (local)", "http://localhost:11434", "granite4:3b",
            ApiKeyRequirement.None, true,
            "Runs models on this computer with Ollama (ollama.com), free and with no account. " +
            "Nothing leaves your machine. Download a model first, e.g. 'ollama pull granite4:3b'. " +
            "Without a graphics card, rewrite a paragraph at a time.",
            (http, c) => new OllamaProvider(http, c),
            [new("ollama.com", "https://ollama.com/download")],
            DefaultTimeoutSeconds: 300),

        new("openai-compatible", "Other OpenAI-compatible endpoint", "https://", "",
            ApiKeyRequirement.Optional, true,
            "Any other server that implements the OpenAI Chat Completions API " +
            "(e.g. LM Studio, vLLM). Enter the base URL that ends before /chat/completions, " +
            "for example http://localhost:1234/v1.",
            (http, c) => new OpenAiCompatibleProvider(http, c),
            [new("LM Studio", "https://lmstudio.ai/"),
             new("vLLM", "https://docs.vllm.ai/")]),

        // Hosted OpenAI-compatible providers. Model choice is community-evolving, so most
        // defaults start blank and the settings screen can query /models.
        Hosted("openrouter", "OpenRouter", "https://openrouter.ai/api/v1", "",
            "One key for hundreds of models from many companies (openrouter.ai). " +
            "Click 'Load models' to choose a model.",
            new("openrouter.ai", "https://openrouter.ai/keys")),
        Hosted("gemini", "Google Gemini", "https://generativelanguage.googleapis.com/v1beta/openai", "gemini-3.8-flash",
            "Uses the Gemini API with your own API key from Google AI Studio (aistudio.google.com).",
            new("aistudio.google.com", "https://aistudio.google.com/apikey")),
        Hosted("deepseek", "DeepSeek", "https://api.deepseek.com", "deepseek-flash",
            "Uses the DeepSeek API with your own API key (platform.deepseek.com).",
            new("platform.deepseek.com", "https://platform.deepseek.com/api_keys")),
        Hosted("mistral", "Mistral", "https://api.mistral.ai/v1", "",
            "Uses the Mistral API with your own API key (console.mistral.ai). " +
            "Click 'Load models' to choose a model.",
            new("console.mistral.ai", "https://console.mistral.ai/")),
        Hosted("together", "Together AI", "https://api.together.ai/v1", "",
            "Open models with your own API key (together.ai). " +
            "Click 'Load models' to choose a model.",
            new("together.ai", "https://www.together.ai/")),
        Hosted("fireworks", "Fireworks AI", "https://api.fireworks.ai/inference/v1", "",
            "Open models with your own API key (fireworks.ai). Type a model id from fireworks.ai/models, " +
            "e.g. accounts/fireworks/models/…; 'Load models' may not list them.",
            new("fireworks.ai", "https://fireworks.ai/")),
        Hosted("cerebras", "Cerebras", "https://api.cerebras.ai/v1", "",
            "Very fast open models with your own API key (cloud.cerebras.ai). " +
            "Click 'Load models' to choose a model.",
            new("cloud.cerebras.ai", "https://cloud.cerebras.ai/"))
    ];

    /// <summary>
    /// The comparison is ordinal and ignores case, so "OLLAMA" finds the "ollama" entry. An unknown
    /// id returns null rather than throwing, which lets CreateDefaultSettings cope with a stale or
    /// mistyped id.
    /// </summary>
    public static ProviderDescriptor? Find(string id) =>
        All.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// For callers that cannot go on without a provider: an unknown id becomes a Configuration-kind
    /// AiProviderException naming the id, so it is reported as a settings problem and not as a
    /// failed request.
    /// </summary>
    public static ProviderDescriptor Get(string id) =>
        Find(id) ?? throw new AiProviderException(AiErrorKind.Configuration, $"Unknown AI provider '{id}'.");

    /// <summary>The default connection settings for a provider the user just selected.</summary>
    public static ProviderSettings CreateDefaultSettings(string id)
    {
        // Uses Find rather than Get so that an unknown id never throws. It yields blank BaseUrl
        // and Model and the 60-second standard timeout instead.
        var d = Find(id);
        return new()
        {
            BaseUrl = d?.DefaultBaseUrl ?? "",
            Model = d?.DefaultModel ?? "",
            TimeoutSeconds = d?.DefaultTimeoutSeconds ?? ProviderDescriptor.StandardTimeoutSeconds
        };
    }
}
