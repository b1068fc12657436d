using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace AiHotkey.Core.Providers;

/// <summary>
/// xAI Grok over its OpenAI-compatible Responses API (<c>POST /v1/responses</c>). Differs from
/// OpenAI in configuration, never in wire format: a custom host, and <c>store: false</c> because
/// Grok stores responses server-side by default and a rewrite must not leave that trace or draw from
/// a retention allowance. Costs come back in xAI's own unit, USD ticks.
/// </summary>
public sealed class XaiProvider : HttpAiProvider
{
    public XaiProvider(HttpClient http, ProviderConnection connection) : base(http, connection) { }

    public override string Id => ProviderIds.Xai;

    /// <summary>
    /// With no key the request goes out without an Authorization header, and the service answers
    /// with an error rather than this code throwing.
    /// </summary>
    protected override void ApplyHeaders(HttpRequestMessage request)
    {
        if (!string.IsNullOrEmpty(Connection.ApiKey))
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Connection.ApiKey);
    }

    internal JsonObject BuildBody(AiRequest request)
    {
        var body = new JsonObject
        {
            ["model"] = Connection.Model,
            ["instructions"] = request.SystemPrompt,
            ["input"] = new JsonArray
            {
                new JsonObject { ["role"] = "user", ["content"] = request.UserMessage },
            },
            ["max_output_tokens"] = request.MaxOutputTokens,
            ["store"] = false,
        };
        // The tier is added only when the request carries one. The Standard tier never reaches the
        // wire, because WireValue maps it to null.
        if (request.ServiceTier is { } requested)
        {
            body["service_tier"] = requested;
        }
        return body;
    }

    public override async Task<AiCompletion> CompleteAsync(AiRequest request, CancellationToken cancellationToken)
    {
        var json = await SendAsync(HttpMethod.Post, "responses", BuildBody(request), cancellationToken)
            .ConfigureAwait(false);
        return ParseCompletion(json);
    }

    internal static AiCompletion ParseCompletion(JsonNode json)
    {
        // A body without an output array is treated as malformed. A present but empty array is
        // not, and yields empty text.
        if (json["output"] is not JsonArray output)
            throw Malformed("an 'output' list");

        var text = new StringBuilder();
        foreach (var item in output)
        {
            // Output items that are not messages, such as reasoning items, are skipped so they
            // never reach the rewrite text.
            if (GetString(item?["type"]) != "message") continue;
            if (item?["content"] is not JsonArray content) continue;

            foreach (var block in content)
            {
                var blockType = GetString(block?["type"]);
                // A refusal anywhere aborts the whole completion, even if text chunks came before
                // it, so a partial answer is never pasted.
                if (blockType == "refusal")
                    throw new AiProviderException(AiErrorKind.ProviderError,
                        "The model declined to rewrite this text.", GetString(block?["refusal"]));
                // Text blocks are joined in the order they arrive, with no separator added.
                if (blockType == "output_text" && GetString(block?["text"]) is { } chunk)
                    text.Append(chunk);
            }
        }
        // An incomplete status still returns the text gathered so far, flagged so the caller can
        // decide what to do with it.
        var incomplete = GetString(json["status"]) == "incomplete";

        return new AiCompletion(text.ToString(), incomplete, GetString(json["model"]), ReportedCost(json["usage"]));
    }

    /// <summary>
    /// Cost in USD, converted from the unit the provider reports: xAI's <c>cost_in_usd_ticks</c>
    /// (1e-10 USD), with <c>cost_in_nano_usd</c> (1e-9 USD) as the fallback. Returns null when
    /// neither is present, so <see cref="Pricing.PriceService"/> estimates instead.
    /// </summary>
    internal static decimal? ReportedCost(JsonNode? usage)
    {
        // Ticks take precedence over nano-USD. A negative value or a non-integer value skips that
        // field. For example, 25,000,000 ticks is 0.0025 USD, and decimal division keeps that
        // exact.
        if (usage?["cost_in_usd_ticks"] is JsonValue { } ticksNode
            && ticksNode.TryGetValue<long>(out var usdTicks)
            && usdTicks >= 0)
            return usdTicks / 10_000_000_000m;

        // For example, 2,500,000 nano-USD is 0.0025 USD.
        if (usage?["cost_in_nano_usd"] is JsonValue { } nanoNode
            && nanoNode.TryGetValue<long>(out var nanoUsd)
            && nanoUsd >= 0)
            return nanoUsd / 1_000_000_000m;

        return null;
    }

    /// <summary>
    /// The testable connection check: xAI's model catalog, which requires a valid key and spends no
    /// generation (unlike asking the chat completions endpoint to fail).
    /// </summary>
    public override async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken cancellationToken)
    {
        var json = await SendAsync(HttpMethod.Get, "models", body: null, cancellationToken).ConfigureAwait(false);

        if (json["data"] is not JsonArray data)
            throw Malformed("a 'data' list of models");

        // Entries without an id are dropped and duplicates are removed. Sorting ignores case so
        // the settings list reads alphabetically.
        return data.Select(m => GetString(m?["id"])).OfType<string>().Distinct(StringComparer.Ordinal)
            .Order(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
