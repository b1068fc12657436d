using System.Net.Http;
using AiHotkey.Core.Logging;
using AiHotkey.Core.Prompting;
using AiHotkey.Core.Providers;
using AiHotkey.Core.Security;

namespace AiHotkey.Core.Rewriting;

/// <summary>Whether a request can be run with the selected provider, with the problem spelled out when it can't.</summary>
/// <param name="IsReady">Ready to send.</param>
/// <param name="Problem">What is missing, or <see langword="null"/>.</param>
public sealed record ConfigurationCheck(bool IsReady, string? Problem)
{
    /// <summary>Ready to send.</summary>
    public static readonly ConfigurationCheck Ready = new(true, null);
}

/// <summary>
/// Orchestrates one rewrite: validates configuration, builds the prompt, asks the selected provider, and cleans up the
/// reply. It knows nothing about UI, the clipboard, or key simulation - the app drives it.
/// </summary>
public sealed class RewriteService
{
    private readonly HttpClient _http;
    private readonly ICredentialStore _credentials;
    private readonly ILog _log;

    /// <summary>Creates the service.</summary>
    public RewriteService(HttpClient http, ICredentialStore credentials, ILog log)
    {
        _http = http;
        _credentials = credentials;
        _log = log;
    }

    /// <summary>Raised on the calling thread after a successful request, with the request's own cost when the provider stated one.</summary>
    public event Action<string /*providerId*/, string /*model*/, decimal /*costUsd*/>? CostReported;

    /// <summary>Returns whether <paramref name="request"/> can be sent with the selected provider, naming the missing piece otherwise.</summary>
    public ConfigurationCheck CheckConfiguration(EffectiveRequest request, string? apiKeyOverride = null)
    {
        ProviderDescriptor? provider = ProviderRegistry.Find(request.ProviderId);
        if (provider is null)
        {
            // ProviderRegistry.Find returns null for an unknown id, so an unset or stale provider
            // becomes a readable problem here instead of the exception CreateProvider would raise
            // through ProviderRegistry.Get.
            return new(false, "No AI provider is selected.");
        }
        if (string.IsNullOrWhiteSpace(request.Model))
        {
            return new(false, "Choose a model for " + provider.DisplayName + " in Settings.");
        }
        // An unreplaced <LANGUAGE> placeholder would be sent to the model literally, so the check
        // stops before any request and names the action that still holds it.
        if (request.Instructions.Contains(Templates.LanguagePlaceholder, StringComparison.Ordinal))
        {
            return new(false, $"Replace <LANGUAGE> in the instructions of '{request.ActionName}' with the language you want.");
        }
        // Validate signals refusal by throwing; its message is turned into the Problem text so
        // this method reports problems without throwing them.
        try
        {
            EndpointPolicy.Validate(request.BaseUrl, request.AllowInsecureHttp);
        }
        catch (AiProviderException ex)
        {
            return new(false, ex.Message);
        }
        // Only Required blocks readiness; an Optional provider with no key still counts as ready.
        if (provider.ApiKey == ApiKeyRequirement.Required && string.IsNullOrEmpty(ResolveKey(provider.Id, apiKeyOverride)))
        {
            return new(false, "Add your " + provider.DisplayName + " API key in Settings.");
        }
        return ConfigurationCheck.Ready;
    }

    /// <summary>
    /// Rewrites <paramref name="sourceText"/> per <paramref name="request"/>. Throws <see cref="AiProviderException"/>
    /// for provider/configuration problems; all failures surface as exceptions rather than result codes.
    /// </summary>
    public async Task<string> RewriteAsync(string sourceText, EffectiveRequest request, CancellationToken cancellationToken, string? apiKeyOverride = null)
    {
        // Whitespace-only selections are rejected before any provider is built, so an empty
        // selection never costs a request.
        if (string.IsNullOrWhiteSpace(sourceText))
        {
            throw new AiProviderException(AiErrorKind.Configuration, "There is no text to rewrite.");
        }
        IAiProvider provider = CreateProvider(request, apiKeyOverride);
        RewritePrompt prompt = PromptBuilder.Build(request.Instructions, request.WritingStyle, sourceText, taskNeutral: request.TaskNeutralWording);

        // The stopwatch only feeds the response log line; it has no effect on the timeout, which
        // the provider connection carries.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Only the length of the text is logged, never the text itself.
        _log.Debug($"Rewrite request: provider={provider.Id} model={request.Model} chars={sourceText.Length} maxTokens={request.MaxOutputTokens}");
        AiCompletion completion;
        try
        {
            completion = await provider.CompleteAsync(new AiRequest(prompt.SystemPrompt, prompt.UserMessage, request.MaxOutputTokens, ServiceTiers.WireValue(request.ServiceTier)), cancellationToken).ConfigureAwait(false);
        }
        catch (AiProviderException fex) when (request.ServiceTier == ServiceTier.Flex && ServiceTiers.IsFlexCapacityError(fex))
        {
            // A Flex capacity failure is rewrapped as RateLimited with advice to retry or switch
            // the action to Standard; Detail, StatusCode and the original exception are kept for
            // diagnostics.
            throw new AiProviderException(AiErrorKind.RateLimited,
                "The provider's Flex tier has no capacity for this request right now. Try again later, or set '" + request.ActionName + "' to the Standard tier in Settings. Your text was not changed.",
                fex.Detail, fex.StatusCode, fex);
        }
        _log.Debug($"Rewrite response: {sw.ElapsedMilliseconds} ms, chars={completion.Text.Length}, truncated={completion.Truncated}, model={completion.Model}");
        // Cost is reported before the truncation and empty checks, because a request that then
        // fails has still been billed.
        if (completion.CostUsd is { } reported)
        {
            CostReported?.Invoke(request.ProviderId, request.Model, reported);
        }

        // A cut-off reply is refused rather than pasted, since replacing the selection with half a
        // rewrite would lose text.
        if (completion.Truncated)
        {
            throw new AiProviderException(AiErrorKind.Truncated,
                "The AI response was cut off before it finished. Increase 'Maximum output tokens' in Settings, or select less text.");
        }

        // The cleaner gets the source text and the prompt tag as well as the reply, so the cleaned
        // result can be checked again for emptiness here.
        string cleaned = ResponseCleaner.Clean(completion.Text, sourceText, prompt.Tag);
        if (string.IsNullOrWhiteSpace(cleaned))
        {
            throw new AiProviderException(AiErrorKind.EmptyResponse, "The AI provider returned an empty result. Your text was not changed.");
        }
        return cleaned;
    }

    /// <summary>Sends a trivial prompt to verify connectivity and the API key. Returns a short confirmation fragment.</summary>
    public async Task<string> TestConnectionAsync(EffectiveRequest request, CancellationToken cancellationToken, string? apiKeyOverride = null)
    {
        IAiProvider provider = CreateProvider(request, apiKeyOverride);
        var ping = new AiRequest(
            SystemPrompt: "You are a connectivity check. Reply with exactly the word OK.",
            UserMessage: "Reply with OK.",
            MaxOutputTokens: 256);
        AiCompletion completion = await provider.CompleteAsync(ping, cancellationToken).ConfigureAwait(false);
        string text = completion.Text.Trim();
        // An empty reply only fails when not truncated; a reply that hit the 256-token cap with
        // nothing visible still proves the key and endpoint work.
        if (text.Length == 0 && !completion.Truncated)
        {
            // Connected, but the model gave us nothing back - say so instead of calling that a success.
            throw new AiProviderException(AiErrorKind.EmptyResponse, "Connected, but the model returned an empty reply.");
        }
        // Replies longer than 80 characters are cut to 80 plus an ellipsis, so a chatty model
        // cannot flood the confirmation.
        return text.Length > 80 ? text[..80] + "…" : text;
    }

    /// <summary>Lists model ids available through the selected provider.</summary>
    public async Task<IReadOnlyList<string>> ListModelsAsync(EffectiveRequest request, CancellationToken cancellationToken, string? apiKeyOverride = null)
    {
        // Listing models must work before a model is chosen, so the model requirement is switched
        // off here.
        IAiProvider provider = CreateProvider(request, apiKeyOverride, requireModel: false);
        return await provider.ListModelsAsync(cancellationToken).ConfigureAwait(false);
    }

    private IAiProvider CreateProvider(EffectiveRequest request, string? apiKeyOverride, bool requireModel = true)
    {
        // The order of checks here matches CheckConfiguration, so both paths report the same first
        // problem for the same settings.
        ProviderDescriptor descriptor = ProviderRegistry.Get(request.ProviderId);
        Uri baseUrl = EndpointPolicy.Validate(request.BaseUrl, request.AllowInsecureHttp);
        if (requireModel && string.IsNullOrWhiteSpace(request.Model))
        {
            throw new AiProviderException(AiErrorKind.Configuration, "Choose a model for " + descriptor.DisplayName + " in Settings.");
        }
        // A provider that needs no key never receives one, even if one is stored or passed as an
        // override.
        string? apiKey = descriptor.ApiKey == ApiKeyRequirement.None ? null : ResolveKey(descriptor.Id, apiKeyOverride);
        if (descriptor.ApiKey == ApiKeyRequirement.Required && string.IsNullOrEmpty(apiKey))
        {
            throw new AiProviderException(AiErrorKind.Configuration, "Add your " + descriptor.DisplayName + " API key in Settings.");
        }
        // The key is registered with the log before any request, so later log lines mask it.
        _log.AddSecret(apiKey);
        // The model is trimmed here, so surrounding whitespace from Settings never reaches the
        // wire.
        var connection = new ProviderConnection(baseUrl, request.Model.Trim(), apiKey, TimeSpan.FromSeconds(request.TimeoutSeconds));
        return descriptor.Create(_http, connection);
    }

    private string? ResolveKey(string providerId, string? apiKeyOverride)
    {
        // A non-blank override wins over the stored key, so Settings can test a key before saving
        // it.
        if (!string.IsNullOrWhiteSpace(apiKeyOverride))
        {
            return apiKeyOverride.Trim();
        }
        try
        {
            return _credentials.GetApiKey(providerId);
        }
        catch (Exception ex)
        {
            // An unreadable credential store is reported as "no key" so the user gets a configuration prompt rather than a crash.
            _log.Error("Could not read the stored API key for provider '" + providerId + "'.", ex);
            return null;
        }
    }
}
