/*
 * Sends rewrites through RewriteService to a StubHandler, with every provider given the same
 * stored key, and checks the URL, body and parsed text for each wire format. Request builds an
 * EffectiveRequest from a provider id, model, tier and optional base URL the way settings would.
 * Fails runs one rewrite and returns the AiProviderException it must throw. Further tests cover
 * configuration checks, connection tests, model listing, error mapping, a remembered retry with a
 * newer token field, provider-specific hints, and telling cancellation apart from timeout.
 */
using System.Net;
using AiHotkey.Core.Logging;
using AiHotkey.Core.Prompting;
using AiHotkey.Core.Providers;
using AiHotkey.Core.Rewriting;
using AiHotkey.Core.Settings;

namespace AiHotkey.Core.Tests;

public class RewriteTests
{
    private const string Key = "sk-test-key-0123456789";
    private const string ChatReply = """{"model":"m1","choices":[{"finish_reason":"stop","message":{"content":"Clean."}}]}""";

    /// <summary>
    /// Every registered provider gets Key, so missing-key cases need a service built over empty
    /// MemoryCredentials.
    /// </summary>
    private static (RewriteService Service, StubHandler Handler) Service(Func<HttpRequestMessage, string, HttpResponseMessage> answer)
    {
        var handler = new StubHandler(answer);
        var credentials = new MemoryCredentials();
        foreach (var provider in ProviderRegistry.All)
            credentials.SetApiKey(provider.Id, Key);
        return (new RewriteService(new HttpClient(handler), credentials, NullLog.Instance), handler);
    }

    private static EffectiveRequest Request(string providerId, string model = "m1", string? baseUrl = null,
        ServiceTier tier = ServiceTier.Standard, HotkeyTemplate? template = null)
    {
        var settings = new AppSettings();
        // With no template, the settings' Primary action is reused; otherwise a fresh action is
        // built from the template. A base URL also sets that provider's timeout to 30 seconds.
        var action = template is null ? settings.Primary : HotkeyAction.FromTemplate(template, providerId, model);
        action.ProviderId = providerId;
        action.Model = model;
        action.ServiceTier = tier;
        if (baseUrl is not null)
            settings.Providers[providerId] = new ProviderSettings { BaseUrl = baseUrl, TimeoutSeconds = 30 };
        return EffectiveRequest.For(settings, action);
    }

    private static async Task<AiProviderException> Fails(string providerId, Func<HttpRequestMessage, string, HttpResponseMessage> answer,
        string text = "messy txt", string model = "m1", ServiceTier tier = ServiceTier.Standard, string? baseUrl = null)
    {
        var (service, _) = Service(answer);
        return await Assert.ThrowsAsync<AiProviderException>(() => service.RewriteAsync(text, Request(providerId, model, baseUrl, tier), CancellationToken.None));
    }

    /// <summary>
    /// Each row is provider id, base URL override, expected endpoint and reply. The non-chat
    /// replies put a thinking or reasoning item before the text, and that item must be skipped to
    /// yield "Clean.".
    /// </summary>
    [Theory]
    [InlineData("openai", null, "https://api.openai.com/v1/chat/completions", ChatReply)]
    [InlineData("deepseek", null, "https://api.deepseek.com/chat/completions", ChatReply)]
    [InlineData("openai-compatible", "http://localhost:1234/v1", "http://localhost:1234/v1/chat/completions", ChatReply)]
    [InlineData("anthropic", null, "https://api.anthropic.com/v1/messages",
        """{"model":"m1","stop_reason":"end_turn","content":[{"type":"thinking","text":"hmm"},{"type":"text","text":"Clean."}]}""")]
    [InlineData("xai", null, "https://api.x.ai/v1/responses",
        """{"status":"completed","output":[{"type":"reasoning"},{"type":"message","content":[{"type":"output_text","text":"Clean."}]}]}""")]
    [InlineData("ollama", null, "http://localhost:11434/api/chat", """{"model":"m1","done_reason":"stop","message":{"content":"Clean."}}""")]
    public async Task RewritesThroughEachWireFamily(string providerId, string? baseUrl, string expectedUri, string reply)
    {
        var (service, handler) = Service((_, _) => StubHandler.Json(reply));

        string result = await service.RewriteAsync("messy txt", Request(providerId, baseUrl: baseUrl), CancellationToken.None);

        Assert.Equal("Clean.", result);
        var (sent, body) = Assert.Single(handler.Sent);
        Assert.Equal(expectedUri, sent.RequestUri!.ToString());
        Assert.Contains("messy txt", body);
    }

    [Fact]
    public async Task ReportedCostIsRaised()
    {
        // 25,000,000 reported ticks arrive as 0.0025 USD, so one dollar is 10,000,000,000 ticks.
        var (service, _) = Service((_, _) => StubHandler.Json(
            """{"output":[{"type":"message","content":[{"type":"output_text","text":"Clean."}]}],"usage":{"cost_in_usd_ticks":25000000}}"""));
        decimal? cost = null;
        service.CostReported += (_, _, usd) => cost = usd;

        await service.RewriteAsync("messy txt", Request("xai"), CancellationToken.None);

        Assert.Equal(0.0025m, cost);
    }

    [Fact]
    public void CheckConfigurationNamesTheMissingPiece()
    {
        var (service, _) = Service((_, _) => throw new InvalidOperationException());
        var noKey = new RewriteService(new HttpClient(), new MemoryCredentials(), NullLog.Instance);

        // "nobody" is no registered provider. A blank model, the unfilled <LANGUAGE> in Translate
        // and a plain-HTTP non-local base URL are each named, while localhost over HTTP passes in
        // the wire test.
        Assert.Equal("No AI provider is selected.", service.CheckConfiguration(Request("nobody")).Problem);
        Assert.Equal("Choose a model for OpenAI in Settings.", service.CheckConfiguration(Request("openai", model: " ")).Problem);
        Assert.Contains("Replace <LANGUAGE>", service.CheckConfiguration(Request("openai", template: Templates.Translate)).Problem);
        Assert.Contains("unencrypted HTTP", service.CheckConfiguration(Request("openai-compatible", baseUrl: "http://example.com/v1")).Problem);
        // Over empty credentials the key is reported missing, a directly supplied key makes the
        // request ready, and ollama needs no key at all.
        Assert.Equal("Add your OpenAI API key in Settings.", noKey.CheckConfiguration(Request("openai")).Problem);
        Assert.True(noKey.CheckConfiguration(Request("openai"), apiKeyOverride: Key).IsReady);
        Assert.True(noKey.CheckConfiguration(Request("ollama")).IsReady);
    }

    [Fact]
    public async Task TestConnectionReturnsTheReplyAndRefusesAnEmptyOne()
    {
        var (service, handler) = Service((_, _) => StubHandler.Json(ChatReply.Replace("Clean.", " OK ")));
        // " OK " comes back trimmed, and the typed key, not the stored one, is sent as the bearer
        // token.
        Assert.Equal("OK", await service.TestConnectionAsync(Request("openai"), CancellationToken.None, "sk-typed-key-000"));
        Assert.Equal("Bearer sk-typed-key-000", handler.Sent[0].Request.Headers.Authorization!.ToString());

        var (empty, _) = Service((_, _) => StubHandler.Json(ChatReply.Replace("Clean.", "")));
        var ex = await Assert.ThrowsAsync<AiProviderException>(() => empty.TestConnectionAsync(Request("openai"), CancellationToken.None));
        Assert.Equal(AiErrorKind.EmptyResponse, ex.Kind);
    }

    [Fact]
    public async Task ListModelsWorksBeforeAModelIsChosen()
    {
        // The duplicate and the entry without an id are dropped and the rest sorted. An empty
        // model does not block listing.
        var (service, handler) = Service((_, _) => StubHandler.Json("""{"data":[{"id":"b-model"},{"id":"A-model"},{"id":"b-model"},{}]}"""));

        var models = await service.ListModelsAsync(Request("openai", model: ""), CancellationToken.None);

        Assert.Equal(["A-model", "b-model"], models);
        Assert.Equal("https://api.openai.com/v1/models", handler.Sent[0].Request.RequestUri!.ToString());
    }

    /// <summary>
    /// A stop at the length limit is Truncated, blank content is EmptyResponse, and a refusal is
    /// ProviderError. No choices or a non-JSON page gives InvalidResponse.
    /// </summary>
    [Theory]
    [InlineData("""{"choices":[{"finish_reason":"length","message":{"content":"Half a"}}]}""", AiErrorKind.Truncated)]
    [InlineData("""{"choices":[{"finish_reason":"stop","message":{"content":"  "}}]}""", AiErrorKind.EmptyResponse)]
    [InlineData("""{"choices":[{"message":{"content":null,"refusal":"I can't help with that."}}]}""", AiErrorKind.ProviderError)]
    [InlineData("""{"choices":[]}""", AiErrorKind.InvalidResponse)]
    [InlineData("<html>proxy login</html>", AiErrorKind.InvalidResponse)]
    public async Task UnusableRepliesAreRefused(string reply, AiErrorKind kind)
    {
        var ex = await Fails("openai", (_, _) => StubHandler.Json(reply));
        Assert.Equal(kind, ex.Kind);
    }

    /// <summary>
    /// 401 and 403 both map to Authentication, 429 to RateLimited and 500 to ProviderError. The
    /// status code and the body's error message stay on the exception.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, AiErrorKind.Authentication)]
    [InlineData(HttpStatusCode.Forbidden, AiErrorKind.Authentication)]
    [InlineData(HttpStatusCode.TooManyRequests, AiErrorKind.RateLimited)]
    [InlineData(HttpStatusCode.InternalServerError, AiErrorKind.ProviderError)]
    public async Task FailureStatusesKeepTheBodysErrorText(HttpStatusCode status, AiErrorKind kind)
    {
        var ex = await Fails("anthropic", (_, _) => StubHandler.Json("""{"type":"error","error":{"message":"went wrong"}}""", status));

        Assert.Equal(kind, ex.Kind);
        Assert.Equal((int)status, ex.StatusCode);
        Assert.Equal("went wrong", ex.Detail);
    }

    [Fact]
    public async Task FlexCapacityIsToldAsRateLimitWithTheWayOut()
    {
        string? body = null;
        var ex = await Fails("openai", (_, b) => { body = b; return StubHandler.Json("{}", HttpStatusCode.ServiceUnavailable); },
            model: "gpt-5.4-mini", tier: ServiceTier.Flex);

        // The request asked for Flex, and its 503 is reported as RateLimited with a pointer to the
        // Standard tier.
        Assert.Contains("\"service_tier\":\"flex\"", body);
        Assert.Equal(AiErrorKind.RateLimited, ex.Kind);
        Assert.Contains("Standard tier", ex.Message);
    }

    [Fact]
    public async Task LegacyTokenFieldRejectionIsRetriedWithTheNewerField()
    {
        // The stub answers any body containing "max_tokens" with a 400 that names the newer field,
        // and accepts everything else.
        var (service, handler) = Service((_, body) => body.Contains("\"max_tokens\"")
            ? StubHandler.Json("""{"error":{"message":"Unsupported parameter: 'max_tokens'. Use 'max_completion_tokens' instead."}}""", HttpStatusCode.BadRequest)
            : StubHandler.Json(ChatReply));
        var request = Request("openai-compatible", model: "retry-model", baseUrl: "http://localhost:1234/v1");

        // The first rewrite takes two requests: the refused one and a retry with
        // max_completion_tokens. This service instance keeps that, so Sent[2] is the second
        // rewrite's only request.
        Assert.Equal("Clean.", await service.RewriteAsync("messy txt", request, CancellationToken.None));
        Assert.Equal("Clean.", await service.RewriteAsync("messy txt", request, CancellationToken.None));

        // The rejection is remembered: the second rewrite goes out with the newer field at once.
        Assert.Equal(3, handler.Sent.Count);
        Assert.Contains("max_completion_tokens", handler.Sent[2].Body);
    }

    [Fact]
    public async Task OllamaFailuresSayWhatToDo()
    {
        // A connection failure becomes Network with an instruction to start the service. A 404
        // "not found" body becomes Configuration carrying the pull command for the requested
        // model.
        var notRunning = await Fails("ollama", (_, _) => throw new HttpRequestException("Connection refused"));
        Assert.Equal(AiErrorKind.Network, notRunning.Kind);
        Assert.Equal("Ollama isn't running. Start Ollama and try again.", notRunning.Message);

        var notPulled = await Fails("ollama", (_, _) => StubHandler.Json("""{"error":"model \"m1\" not found, try pulling it first"}""", HttpStatusCode.NotFound));
        Assert.Equal(AiErrorKind.Configuration, notPulled.Kind);
        Assert.Contains("ollama pull m1", notPulled.Message);

        string? body = null;
        // The reply reports 12 prompt tokens for a 6,000-character source, which the service
        // treats as a cut-off prompt.
        var cut = await Fails("ollama", (_, b) => { body = b; return StubHandler.Json("""{"prompt_eval_count":12,"message":{"content":"Sorry?"}}"""); },
            text: new string('x', 6000));
        Assert.Contains("only part of your text", cut.Message);
        // A prompt past Ollama's default window asks for a larger one.
        Assert.Contains("\"num_ctx\":8192", body);
    }

    [Fact]
    public async Task CancellationAndTimeoutAreToldApart()
    {
        // HangingHandler never answers. With empty credentials, only a keyless provider such as
        // ollama gets as far as sending.
        var service = new RewriteService(new HttpClient(new HangingHandler()), new MemoryCredentials(), NullLog.Instance);
        using var cts = new CancellationTokenSource(50);

        var cancelled = await Assert.ThrowsAsync<AiProviderException>(() => service.RewriteAsync("messy txt", Request("ollama"), cts.Token));
        Assert.Equal(AiErrorKind.Cancelled, cancelled.Kind);

        // With no caller token, the 1-second TimeoutSeconds ends the wait instead, and this is
        // reported as Timeout, not Cancelled.
        var request = Request("ollama") with { TimeoutSeconds = 1 };
        var timedOut = await Assert.ThrowsAsync<AiProviderException>(() => service.RewriteAsync("messy txt", request, CancellationToken.None));
        Assert.Equal(AiErrorKind.Timeout, timedOut.Kind);
    }

    private sealed class HangingHandler : HttpMessageHandler
    {
        /// <summary>
        /// Waits until the request's token is cancelled, which ends the delay with a cancellation
        /// exception.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            await Task.Delay(Timeout.Infinite, cancellationToken);
            throw new InvalidOperationException();
        }
    }
}
