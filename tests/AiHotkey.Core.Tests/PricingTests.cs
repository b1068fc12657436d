/*
 * Runs PriceService against a stub handler, a temp cache file and a movable clock. The stub always
 * returns whatever _answer holds, so a test swaps the reply and moves _now, then checks what was
 * sent, what Lookup gives and whether Updated fired. A second service over the same cache file
 * acts as a restart that should read the saved list instead of asking. The last tests cover the
 * helpers that word costs and name network failures.
 */
using System.Net;
using System.Net.Http.Headers;
using AiHotkey.Core.Logging;
using AiHotkey.Core.Pricing;

namespace AiHotkey.Core.Tests;

public sealed class PricingTests : IDisposable
{
    /// <summary>
    /// "free-ish" has no output price, and Lookup leaves it out.
    /// </summary>
    private const string ModelsDev = """
        {"openai":{"models":{"gpt-x":{"cost":{"input":1.25,"output":10}},"free-ish":{"cost":{"input":1}}}},
         "google":{"models":{"gemini-y":{"cost":{"input":0.3,"output":2.5}}}}}
        """;

    private readonly string _cache = Path.Combine(Path.GetTempPath(), "prices-" + Guid.NewGuid().ToString("N") + ".json");
    private DateTime _now = new(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Starts as a 200 carrying the list and ETag "v1", which later conditional requests must send
    /// back.
    /// </summary>
    private HttpResponseMessage _answer = Fresh();

    public void Dispose() => File.Delete(_cache);

    private static HttpResponseMessage Fresh()
    {
        var response = StubHandler.Json(ModelsDev);
        response.Headers.ETag = new EntityTagHeaderValue("\"v1\"");
        return response;
    }

    private (PriceService Prices, StubHandler Handler) Service()
    {
        var handler = new StubHandler((_, _) => _answer);
        // The handler is returned too, so tests can count requests in its Sent list.
        return (new PriceService(new HttpClient(handler), _cache, NullLog.Instance, () => _now), handler);
    }

    [Fact]
    public async Task RefreshDownloadsAndLookupFindsTheModel()
    {
        var (prices, _) = Service();
        bool updated = false;
        prices.Updated += (_, _) => updated = true;

        await prices.RefreshIfDueAsync();

        Assert.True(updated);
        // Lookup trims the model id. "gemini" finds the "google" section, and a "models/" prefix
        // is dropped.
        Assert.Equal(new ModelPrice(1.25m, 10m), prices.Lookup("openai", " gpt-x ")!.Price);
        Assert.Equal(new ModelPrice(0.3m, 2.5m), prices.Lookup("gemini", "models/gemini-y")!.Price);
        Assert.Null(prices.Lookup("openai", "free-ish"));
        // A restart the same day reads the saved list and asks nothing.
        var (restarted, handler) = Service();
        await restarted.RefreshIfDueAsync();
        Assert.Empty(handler.Sent);
        Assert.NotNull(restarted.Lookup("openai", "gpt-x"));
    }

    [Fact]
    public async Task NotModifiedAndFailuresKeepTheList()
    {
        var (prices, handler) = Service();
        await prices.RefreshIfDueAsync();
        bool updated = false;
        prices.Updated += (_, _) => updated = true;

        // Past the staleness limit no estimate is shown at all.
        _now = _now.AddDays(15);
        Assert.Null(prices.Lookup("openai", "gpt-x"));
        _answer = new HttpResponseMessage(HttpStatusCode.NotModified);
        // A 304 keeps the list and still raises Updated. Its request carried the saved ETag in
        // If-None-Match.
        await prices.RefreshIfDueAsync();
        Assert.True(updated);
        Assert.Equal("\"v1\"", handler.Sent[1].Request.Headers.IfNoneMatch.ToString());
        // The confirmed list counts as checked now, on disk too, so a restart asks nothing, and an
        // open Settings window hears that its estimates show again.
        Assert.Equal(_now, prices.Current!.CheckedUtc);
        Assert.NotNull(prices.Lookup("openai", "gpt-x"));
        var (restarted, restartedHandler) = Service();
        await restarted.RefreshIfDueAsync();
        Assert.Empty(restartedHandler.Sent);

        // A day after that confirmation, a refresh is due again. The 502 is the third request
        // sent, and the day-old list is still served.
        _now = _now.AddDays(1);
        _answer = new HttpResponseMessage(HttpStatusCode.BadGateway);
        await prices.RefreshIfDueAsync();
        Assert.Equal(3, handler.Sent.Count);
        Assert.NotNull(prices.Lookup("openai", "gpt-x"));
    }

    /// <summary>
    /// Zero prints bare, and anything under $0.0001 is put in words. 0.00585 shows as $0.006, and
    /// 0.125 rounds up to $0.13 rather than to the even $0.12.
    /// </summary>
    [Theory]
    [InlineData(0, "$0")]
    [InlineData(0.00005, "less than $0.0001")]
    [InlineData(0.00585, "$0.006")]
    [InlineData(0.125, "$0.13")]
    public void SmallCostsReadAsWords(double usd, string expected) => Assert.Equal(expected, PriceText.Small((decimal)usd));

    [Fact]
    public void EstimateReadsPerMillionAndPerParagraph()
    {
        var info = new PriceInfo(new ModelPrice(0.075m, 2.5m), DateTime.UtcNow);

        // The two per-million figures are printed as given, and the per-paragraph figure is worked
        // out from the same two prices.
        Assert.Equal("About $0.075 per 1M input · $2.5 per 1M output tokens · roughly $0.0004 per paragraph rewrite", PriceText.Estimate(info));
    }

    [Fact]
    public void InterferenceIsNamed()
    {
        // An inner AuthenticationException is named as TLS, a cancelled task as a timeout, a DNS
        // failure by its error kind, and a status failure by code and name. Any other exception
        // keeps its message.
        Assert.StartsWith("TLS", LookupInterference.Describe(new HttpRequestException("x",
            new System.Security.Authentication.AuthenticationException("bad cert"))));
        Assert.Equal("the request timed out", LookupInterference.Describe(new TaskCanceledException()));
        Assert.StartsWith("name or connection failure", LookupInterference.Describe(new HttpRequestException(HttpRequestError.NameResolutionError, "no such host")));
        Assert.Equal("HTTP 502 BadGateway", LookupInterference.Describe(new HttpRequestException("x", null, HttpStatusCode.BadGateway)));
        Assert.Equal("disk full", LookupInterference.Describe(new IOException("disk full")));
    }
}
