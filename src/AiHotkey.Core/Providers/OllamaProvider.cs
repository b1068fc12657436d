using System.Text.Json.Nodes;

namespace AiHotkey.Core.Providers;

/// <summary>
/// Ollama (and compatible local servers) via its native chat API. It needs no API key; an
/// optional key is sent as a bearer token for reverse proxies.
/// </summary>
public sealed class OllamaProvider(
    HttpClient http, ProviderConnection connection, Func<string?>? userKeepAlive = null) : HttpAiProvider(http, connection)
{
    /// <summary>
    /// Default model residency when the user hasn't set OLLAMA_KEEP_ALIVE. Ollama's own
    /// default is 5 minutes, and a fixing-angle pause routinely exceeds that: every
    /// interruption then paid a 1-15 s model reload. Thirty minutes spans a working
    /// session; an explicit user setting always wins.
    /// </summary>
    public const string KeepAlive = "30m";

    private readonly Func<string?> _userKeepAlive = userKeepAlive
        ?? (() => Environment.GetEnvironmentVariable("OLLAMA_KEEP_ALIVE"));

    /// <summary>
    /// Ollama's own default context window. Requests whose prompt and reply fit need no
    /// more, so the default request body is byte-for-byte what Ollama has always received.
    /// </summary>
    internal const int SmallestDefaultContext = 4096;

    /// <summary>
    /// Ollama running a model far above its trained context collapses into garbage, so the
    /// requested context never grows beyond this.
    /// </summary>
    internal const int MaxContext = 32768;

    public override string Id => ProviderIds.Ollama;

    protected override void ApplyHeaders(HttpRequestMessage request)
    {
        if (!string.IsNullOrEmpty(Connection.ApiKey))
            request.Headers.Authorization = new("Bearer", Connection.ApiKey);
    }

    internal JsonObject BuildBody(AiRequest request)
    {
        var body = new JsonObject
        {
            ["model"] = Connection.Model,
            ["messages"] = new JsonArray(
                new JsonObject { ["role"] = "system", ["content"] = request.SystemPrompt },
                new JsonObject { ["role"] = "user", ["content"] = request.UserMessage }),
            ["stream"] = false,
            ["think"] = false, // default ON: reasoning models burn the budget thinking and
                               // return empty content, which reads as a fix with no answer
            // The reply is always bounded — a runaway model otherwise burns the whole
            // response_timeout. Ordinary inputs never reach this cap.
            ["options"] = new JsonObject { ["num_predict"] = request.MaxOutputTokens }
        };
        // Keep the model resident between requests. Without this Ollama's own 5-minute
        // default re-loads the model (1-15 s) whenever a fixing-angle pause happens to
        // exceed it. Only when the user hasn't set their own value: Ollama reads
        // OLLAMA_KEEP_ALIVE itself, so sending a constant would silently overrule a power
        // user's choice — including "keep forever" and "unload now" (keep_alive: 0).
        if (string.IsNullOrWhiteSpace(_userKeepAlive()))
            body["keep_alive"] = KeepAlive;

        // Size the context window to the actual request instead of Ollama's 4096-token
        // default. That default silently drops the *start* of a longer prompt — for a
        // rewrite, the instructions — producing an inexplicable refusal. Only an option
        // for *when a request doesn't fit*: the common case builds the identical body.
        if (ContextFor(request) is { } context)
            body["options"]!["num_ctx"] = context;
        return body;
    }

    /// <summary>
    /// Returns the context window to request, or <c>null</c> when the default already fits.
    /// The estimate deliberately counts every non-Latin character as a full token:
    /// over-estimating only costs memory; under-estimating lets the truncation through.
    /// Doubles until it fits, up to <see cref="MaxContext"/>.
    /// </summary>
    internal static int? ContextFor(AiRequest request)
    {
        // Both halves use the high estimate, so the window errs large; a 3,000-character Latin
        // selection with a 600-character prompt counts as 1,000 + 200 = 1,200 tokens.
        var estimated = HighTokenEstimate(request.SystemPrompt) + HighTokenEstimate(request.UserMessage);
        // The margin tracks how much the model may answer: a fixed margin let prompt
        // truncation through on large selections whose reply needs most of the budget.
        var margin = Math.Min(request.MaxOutputTokens, Math.Max(512, HighTokenEstimate(request.UserMessage)));
        var needed = estimated + margin;
        // Returning null leaves num_ctx out of the body entirely, so requests that fit are sent
        // unchanged.
        if (needed <= SmallestDefaultContext) return null;

        // Starts at twice the default; 5,000 tokens needed gives 8192, 20,000 gives 32768, and
        // anything larger still stops at MaxContext rather than failing here.
        var context = 8192;
        while (context < needed && context < MaxContext) context *= 2;
        return context;
    }

    /// <summary>
    /// How much the tokenizer might plausibly have charged: three characters per token for
    /// the Latin script this app mostly sees, a full token for each non-Latin character.
    /// </summary>
    internal static int HighTokenEstimate(string text)
    {
        // Characters below U+0250 cover Basic Latin through Latin Extended-B; everything above,
        // including IPA and every other script, counts as one token each.
        var latin = 0;
        var other = 0;
        foreach (var c in text)
            if (c < 0x0250) latin++;
            else other++;
        // Integer division rounds the Latin part down; an empty string estimates to zero.
        return latin / 3 + other;
    }

    /// <summary>
    /// A conservative lower bound on what the prompt costs: six Latin characters or four
    /// other characters per token. Anything below this count of the sent text has been cut.
    /// </summary>
    internal static int LowTokenEstimate(string text)
    {
        var latin = 0;
        var other = 0;
        foreach (var c in text)
            if (c < 0x0250) latin++;
            else other++;
        // Deliberately far below the high estimate, so tokenizer variation alone never trips the
        // truncation check; 600 Latin and 40 other characters give 100 + 10 = 110.
        return latin / 6 + other / 4;
    }

    public override async Task<AiCompletion> CompleteAsync(AiRequest request, CancellationToken cancellationToken)
    {
        // The cut-prompt check runs before parsing, so a reply built from a truncated prompt is
        // never returned even when it looks complete.
        var json = await SendOllamaAsync(HttpMethod.Post, "api/chat", BuildBody(request), cancellationToken).ConfigureAwait(false);
        ThrowIfPromptWasCut(json, request);
        return ParseCompletion(json);
    }

    /// <summary>
    /// A shortened prompt is every bit as deadly to a replacement flow as an empty one: the
    /// model, unable to tell what it was shown, apologises instead of answering. The user
    /// must hear *why*, not just that a fix failed.
    /// </summary>
    internal static void ThrowIfPromptWasCut(JsonNode json, AiRequest request)
    {
        // A missing, non-numeric or non-integer count skips the check rather than rejecting a
        // reply that may be fine.
        if (json["prompt_eval_count"] is not JsonValue v || !v.TryGetValue(out long evaluated))
            return; // an older server that doesn't report the count proves nothing
        // Compared against the low estimate, so only a clear shortfall counts as a cut prompt.
        var expected = LowTokenEstimate(request.SystemPrompt) + LowTokenEstimate(request.UserMessage);
        if (evaluated >= expected) return;

        throw new AiProviderException(AiErrorKind.ProviderError,
            "Ollama could read only part of your text, so nothing was replaced. " +
            "Select less text and try again.",
            $"prompt_eval_count {evaluated}, expected at least {expected}");
    }

    private async Task<JsonNode> SendOllamaAsync(
        HttpMethod method, string path, JsonNode? body, CancellationToken cancellationToken)
    {
        try
        {
            return await SendAsync(method, path, body, cancellationToken).ConfigureAwait(false);
        }
        catch (AiProviderException e) when (e.Kind == AiErrorKind.Network)
        {
            // The two most frequent Ollama failures deserve a sentence that says what to
            // do, not the raw transport exception the inner interface would surface.
            throw new AiProviderException(
                AiErrorKind.Network, NotReachableMessage(Connection.BaseUri),
                e.Detail ?? e.Message);
        }
        catch (AiProviderException e) when (e.Kind == AiErrorKind.ProviderError &&
                                            IsModelNotFound(e.Detail))
        {
            // Reclassified as Configuration because the fix is on the user's machine, not a retry;
            // the server's text is kept as the technical detail.
            throw new AiProviderException(
                AiErrorKind.Configuration, ModelNotDownloadedMessage(Connection.Model), e.Detail);
        }
    }

    /// <summary>
    /// Loopback means this computer, so the message says to start Ollama; any other host gets a
    /// reachability hint naming that host.
    /// </summary>
    internal static string NotReachableMessage(Uri baseUri) => baseUri.IsLoopback
        ? "Ollama isn't running. Start Ollama and try again."
        : $"Could not reach Ollama at {baseUri.Host}. " +
          "Check that Ollama is running on that computer and that this PC can reach it.";

    internal static string ModelNotDownloadedMessage(string model) =>
        $"The model '{model}' isn't on this computer yet. Open a Command Prompt, " +
        $"run: ollama pull {model}, then try again.";

    /// <summary>
    /// Both words must appear, in any case, for an error to count as a missing model; a null
    /// payload is never a match.
    /// </summary>
    internal static bool IsModelNotFound(string? payload) =>
        payload is not null && payload.Contains("model", StringComparison.OrdinalIgnoreCase) &&
        payload.Contains("not found", StringComparison.OrdinalIgnoreCase);

    internal static AiCompletion ParseCompletion(JsonNode json)
    {
        // A missing message object is malformed, but a missing or non-string content becomes empty
        // text.
        var output = (json["message"] ?? throw Malformed("a 'message'"))["content"];
        return new(
            Text: GetString(output) ?? "",
            Truncated: GetString(json["done_reason"]) == "length",
            Model: GetString(json["model"]));
        // Local inference has no per-call charge, so no cost is reported.
    }

    public override async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken cancellationToken)
    {
        var json = await SendOllamaAsync(HttpMethod.Get, "api/tags", null, cancellationToken).ConfigureAwait(false);
        if (json["models"] is not JsonArray models) throw Malformed("a 'models' list");
        // Entries without a name fall back to model; entries with neither are dropped, duplicates
        // removed by exact match, and the list sorted without regard to case.
        return models.Select(m => GetString(m?["name"]) ?? GetString(m?["model"]))
            .OfType<string>().Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
