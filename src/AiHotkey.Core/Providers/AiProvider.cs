using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AiHotkey.Core.Providers;

/// <summary>
/// The Anthropic Messages API. Stateless per request: the system prompt rides in the top-level <c>system</c>
/// field and the selection is the only conversation turn, so nothing about one rewrite can leak into the next.
/// </summary>
public sealed class AnthropicProvider : HttpAiProvider
{
    /// <summary>The Messages API version this implementation targets.</summary>
    public const string ApiVersion = "2023-06-01";

    /// <summary>Creates the provider.</summary>
    public AnthropicProvider(HttpClient http, ProviderConnection connection) : base(http, connection)
    {
    }

    /// <inheritdoc />
    public override string Id => ProviderIds.Anthropic;

    /// <inheritdoc />
    protected override void ApplyHeaders(HttpRequestMessage request)
    {
        // Keyless local or proxy setups send no x-api-key header at all rather than an empty one.
        if (!string.IsNullOrEmpty(Connection.ApiKey))
        {
            request.Headers.Add("x-api-key", Connection.ApiKey);
        }
        // The version header is sent on every request, including model listing, since the Messages
        // API requires it.
        request.Headers.Add("anthropic-version", ApiVersion);
    }

    /// <summary>Composes the Messages API request body.</summary>
    internal JsonObject BuildBody(AiRequest request) => new()
    {
        ["model"] = Connection.Model,
        ["max_tokens"] = request.MaxOutputTokens,
        ["system"] = request.SystemPrompt,
        ["messages"] = new JsonArray
        {
            new JsonObject { ["role"] = "user", ["content"] = request.UserMessage },
        },
    };

    /// <inheritdoc />
    public override async Task<AiCompletion> CompleteAsync(AiRequest request, CancellationToken cancellationToken)
    {
        JsonNode json = await SendAsync(HttpMethod.Post, "messages", BuildBody(request), cancellationToken).ConfigureAwait(false);
        return ParseCompletion(json);
    }

    /// <summary>Reads the text (and truncation flag) out of a Messages API response body.</summary>
    internal static AiCompletion ParseCompletion(JsonNode json)
    {
        // 'content' arrives as a list of typed blocks; only the text blocks carry the rewrite. Thinking/tool blocks are ignorable filler.
        var content = json["content"] as JsonArray ?? throw Malformed("a 'content' list");
        string? stopReason = GetString(json["stop_reason"]);
        // A refusal is checked before the text is gathered, so any partial text that came with it
        // is never used as the rewrite.
        if (stopReason == "refusal")
        {
            throw new AiProviderException(AiErrorKind.ProviderError, "The model declined to rewrite this text.");
        }
        var text = new StringBuilder();
        foreach (JsonNode? block in content)
        {
            if (GetString(block?["type"]) == "text")
            {
                string? chunk = GetString(block?["text"]);
                if (chunk is not null)
                {
                    text.Append(chunk);
                }
            }
        }
        // Only the max_tokens stop reason counts as truncation, and cost is null because this
        // response shape is not read for a price.
        return new AiCompletion(text.ToString(), stopReason == "max_tokens", GetString(json["model"]), null);
    }

    /// <inheritdoc />
    public override async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken cancellationToken)
    {
        // A limit of 1000 asks for all models in one page; this method makes no further page
        // requests.
        JsonNode json = await SendAsync(HttpMethod.Get, "models?limit=1000", null, cancellationToken).ConfigureAwait(false);
        var data = json["data"] as JsonArray ?? throw Malformed("a 'data' list of models");
        return data.Select(m => GetString(m?["id"])).OfType<string>().Distinct(StringComparer.Ordinal).ToList();
    }
}

/// <summary>
/// Any endpoint that implements OpenAI-style <c>/v1/chat/completions</c>. Stateless: every request carries the
/// entire conversation (here, just system + user), which avoids leaking prompts or data between rewrites.
/// </summary>
public abstract class ChatCompletionsProvider : HttpAiProvider
{
    /// <summary>The newer token-limit field some models require instead of the legacy one.</summary>
    private const string CompletionTokensField = "max_completion_tokens";

    /// <summary>Models ever observed to reject the legacy token-limit field, keyed by endpoint and model (bounded by the distinct models tried).</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> NeedsCompletionTokens = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Which request field carries the output-token limit (legacy, or the newer one some models require).</summary>
    protected abstract string MaxTokensField { get; }

    /// <summary>Creates the provider.</summary>
    protected ChatCompletionsProvider(HttpClient http, ProviderConnection connection) : base(http, connection)
    {
    }

    /// <summary>The prefix of the <c>Authorization</c> header value. Defaults to <c>Bearer</c>.</summary>
    protected virtual string AuthScheme => "Bearer";

    /// <inheritdoc />
    protected override void ApplyHeaders(HttpRequestMessage request)
    {
        if (!string.IsNullOrEmpty(Connection.ApiKey))
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(AuthScheme, Connection.ApiKey);
        }
    }

    /// <summary>
    /// Composes the chat-completions request body. <paramref name="tokensField"/> overrides the request's own token-limit field
    /// (OpenAI newer models, e.g. gpt-5.x, require the newer form; the legacy <c>max_tokens</c> is rejected by them).
    /// </summary>
    internal JsonObject BuildBody(AiRequest request, string? tokensField = null)
    {
        var body = new JsonObject
        {
            ["model"] = Connection.Model,
            ["messages"] = new JsonArray
            {
                new JsonObject { ["role"] = "system", ["content"] = request.SystemPrompt },
                new JsonObject { ["role"] = "user", ["content"] = request.UserMessage },
            },
            [tokensField ?? MaxTokensField] = request.MaxOutputTokens,
            ["stream"] = false,
        };
        // service_tier is only added when a tier wire value exists, so the field never goes out as
        // null.
        if (request.ServiceTier is { } tier)
        {
            // Unset means Standard: every provider behaves exactly as before this setting existed.
            body["service_tier"] = tier;
        }
        return body;
    }

    /// <inheritdoc />
    public override async Task<AiCompletion> CompleteAsync(AiRequest request, CancellationToken cancellationToken)
    {
        // A model seen rejecting the legacy token-limit field gets the newer one from the first attempt, so each request pays at most one extra round trip, ever.
        string cacheKey = $"{Connection.BaseUri}|{Connection.Model}";
        // The cache key is endpoint plus model, so one server's rejection does not change the
        // field used for another endpoint that serves the same model name.
        string tokensField = NeedsCompletionTokens.ContainsKey(cacheKey) ? CompletionTokensField : MaxTokensField;
        JsonNode json;
        try
        {
            json = await SendAsync(HttpMethod.Post, "chat/completions", BuildBody(request, tokensField), cancellationToken).ConfigureAwait(false);
        }
        catch (AiProviderException ex) when (tokensField != CompletionTokensField && AsksForCompletionTokens(ex))
        {
            // The rejection is recorded before the retry, so later requests skip the failing
            // attempt even if this retry fails.
            NeedsCompletionTokens[cacheKey] = true;
            json = await SendAsync(HttpMethod.Post, "chat/completions", BuildBody(request, CompletionTokensField), cancellationToken).ConfigureAwait(false);
        }
        return ParseCompletion(json);
    }

    /// <summary>True when a 400 points at the token-limit field the request used (the legacy one), meaning a newer model wants the other.</summary>
    private static bool AsksForCompletionTokens(AiProviderException ex)
        => ex.StatusCode == 400
           && (ex.Message?.Contains(CompletionTokensField, StringComparison.Ordinal) == true
               || ex.Detail?.Contains(CompletionTokensField, StringComparison.Ordinal) == true);

    /// <summary>Reads the text (and truncation flag) out of a chat-completions response body.</summary>
    internal static AiCompletion ParseCompletion(JsonNode json)
    {
        var choices = json["choices"] as JsonArray;
        if (choices is null || choices.Count == 0)
        {
            throw Malformed("a 'choices' list");
        }
        // Only the first choice is read; any others are ignored.
        JsonNode choice = choices[0]!;
        JsonNode message = choice["message"] ?? throw Malformed("a 'message'");
        string? finishReason = GetString(choice["finish_reason"]);
        string? refusal = GetString(message["refusal"]);
        if (!string.IsNullOrEmpty(refusal))
        {
            throw new AiProviderException(AiErrorKind.ProviderError, "The model declined to rewrite this text.", refusal);
        }
        string text;
        // Content can arrive as a string or as a list of typed parts.
        JsonNode? content = message["content"];
        if (content is JsonArray parts)
        {
            var sb = new StringBuilder();
            foreach (JsonNode? part in parts)
            {
                string? type = GetString(part?["type"]);
                // Parts with no type are treated as text, while typed non-text parts are skipped.
                if (type is null || type == "text")
                {
                    string? chunk = GetString(part?["text"]);
                    if (chunk is not null)
                    {
                        sb.Append(chunk);
                    }
                }
            }
            text = sb.ToString();
        }
        else
        {
            // A null or non-string content becomes an empty string, so the caller's empty check
            // reports it instead of a null failure here.
            text = GetString(content) ?? "";
        }
        return new AiCompletion(text, finishReason == "length", GetString(json["model"]), null);
    }

    /// <inheritdoc />
    public override async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken cancellationToken)
    {
        JsonNode json = await SendAsync(HttpMethod.Get, "models", null, cancellationToken).ConfigureAwait(false);
        var data = json["data"] as JsonArray ?? throw Malformed("a 'data' list of models");
        return data.Select(m => GetString(m?["id"])).OfType<string>().Distinct(StringComparer.Ordinal).Order(StringComparer.OrdinalIgnoreCase).ToList();
    }
}

/// <summary>Real OpenAI: authenticated with a Bearer key, and uses the newer token-limit field.</summary>
public sealed class OpenAiProvider : ChatCompletionsProvider
{
    /// <summary>Creates the provider.</summary>
    public OpenAiProvider(HttpClient http, ProviderConnection connection) : base(http, connection)
    {
    }

    /// <inheritdoc />
    public override string Id => ProviderIds.OpenAI;

    /// <inheritdoc />
    protected override string MaxTokensField => "max_completion_tokens";
}

/// <summary>
/// Any other endpoint that implements the chat-completions convention (e.g. LM Studio, Ollama's compatibility
/// layer, a router). Openness here is about *other software cooperating*: no keys are sent unless configured,
/// and remote plain-HTTP endpoints are still refused by endpoint validation.
/// </summary>
public sealed class OpenAiCompatibleProvider : ChatCompletionsProvider
{
    /// <summary>Creates the provider.</summary>
    public OpenAiCompatibleProvider(HttpClient http, ProviderConnection connection) : base(http, connection)
    {
    }

    /// <inheritdoc />
    public override string Id => ProviderIds.OpenAICompatible;

    /// <inheritdoc />
    protected override string MaxTokensField => "max_tokens";
}

/// <summary>
/// The same chat-completions wire convention as <see cref="OpenAiCompatibleProvider"/>, served by a named hosted vendor.
/// The vendor identity (and so the endpoint it defaults to and the key it is paired with) lives in the descriptor - this
/// class exists only so the wire code can refer to a concrete type.
/// </summary>
public sealed class HostedCompatibleProvider : ChatCompletionsProvider
{
    private readonly string _id;

    /// <summary>Creates the provider, exposing it as <paramref name="id"/>.</summary>
    public HostedCompatibleProvider(HttpClient http, ProviderConnection connection, string id) : base(http, connection)
    {
        // The id comes from the descriptor, so several hosted vendors share this class while
        // keeping separate key lookups.
        _id = id;
    }

    /// <inheritdoc />
    public override string Id => _id;

    /// <inheritdoc />
    protected override string MaxTokensField => "max_tokens";
}
