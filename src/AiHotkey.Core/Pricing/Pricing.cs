using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using AiHotkey.Core.Logging;
using AiHotkey.Core.Providers;

namespace AiHotkey.Core.Pricing;

/// <summary>
/// Both prices are USD per million tokens. PriceText divides by 1,000,000 to cost a request.
/// </summary>
public sealed record ModelPrice(decimal InputPer1M, decimal OutputPer1M);

/// <summary>
/// A snapshot of public model prices, keyed per provider by model id.
/// </summary>
public sealed class PriceList
{
    /// <summary>
    /// Where the prices come from. Shown on screen, never hidden.
    /// </summary>
    public const string SourceUrl = "https://models.dev/api.json";

    public const string SourceName = "models.dev";

    /// <summary>
    /// Outer keys are our provider ids, not models.dev's, and compare case-sensitively. Inner model
    /// keys compare case-insensitively wherever this class builds them.
    /// </summary>
    public Dictionary<string, Dictionary<string, ModelPrice>> Prices { get; init; } = [];

    public DateTime CheckedUtc { get; set; }

    /// <summary>The server ETag of the file this snapshot came from, so we can skip a re-download.</summary>
    public string? ETag { get; set; }

    /// <summary>
    /// Returns null when the model is blank, the provider has no priced models, or the model is not
    /// listed.
    /// </summary>
    public ModelPrice? Find(string providerId, string? model)
    {
        if (string.IsNullOrWhiteSpace(model) || !Prices.TryGetValue(providerId, out var models))
            return null;

        // The model is trimmed before matching, so " gpt-x " finds "gpt-x".
        var id = model.Trim();

        // models.dev lists Gemini models as "gemini-…", while the live model list
        // comes back as "models/gemini-…".
        if (providerId == ProviderIds.Gemini && id.StartsWith("models/", StringComparison.OrdinalIgnoreCase))
            id = id["models/".Length..];

        return models.TryGetValue(id, out var price) ? price : null;
    }

    /// <summary>
    /// Our provider ids to models.dev provider ids. Only the clouds whose prices we pull,
    /// and only those we can match. OpenRouter and CometAPI are not on it, by design.
    /// </summary>
    public static IReadOnlyDictionary<string, string> SourceProviderIds { get; } =
        new Dictionary<string, string>
        {
            ["openai"] = "openai",
            ["anthropic"] = "anthropic",
            ["xai"] = "xai",
            ["gemini"] = "google",
            ["deepseek"] = "deepseek",
            ["mistral"] = "mistral",
            ["together"] = "togetherai",
            ["fireworks"] = "fireworks-ai",
            ["cerebras"] = "cerebras",
        };

    /// <summary>
    /// Reads the models.dev file, keeping only the providers we map and the models that have
    /// both an input and an output price.
    /// </summary>
    public static PriceList ParseModelsDev(Stream json, DateTime checkedUtc, string? etag)
    {
        // Elements die with the document, so each price is copied into decimals before it is
        // disposed.
        using var document = JsonDocument.Parse(json);
        var list = new PriceList { CheckedUtc = checkedUtc, ETag = etag };

        foreach (var (ourId, sourceId) in SourceProviderIds)
        {
            // A provider that is missing, or whose "models" is not an object, is skipped. The
            // result can therefore be empty, and the caller checks for that.
            if (!document.RootElement.TryGetProperty(sourceId, out var provider)
                || !provider.TryGetProperty("models", out var models)
                || models.ValueKind != JsonValueKind.Object)
                continue;

            // Model names that differ only in case collapse to one entry, and the last one read
            // wins.
            var prices = new Dictionary<string, ModelPrice>(StringComparer.OrdinalIgnoreCase);
            foreach (var model in models.EnumerateObject())
            {
                if (model.Value.TryGetProperty("cost", out var cost)
                    && TryPrice(cost, "input", out var input)
                    && TryPrice(cost, "output", out var output))
                    prices[model.Name] = new ModelPrice(input, output);
            }

            // Providers with no usable prices are left out entirely, so Find misses them at the
            // provider lookup.
            if (prices.Count > 0)
                list.Prices[ourId] = prices;
        }

        return list;
    }

    // A price counts only when it is a non-negative number.
    private static bool TryPrice(JsonElement cost, string name, out decimal value)
    {
        // Only a true result makes the value meaningful. A negative or out-of-range number returns
        // false, and the model is skipped.
        value = 0;
        return cost.TryGetProperty(name, out var element)
            && element.ValueKind == JsonValueKind.Number
            && element.TryGetDecimal(out value)
            && value >= 0;
    }

    // The file sits next to settings.json and keeps only the two prices the app reports.
    public string ToCacheJson()
    {
        // Each model is written as [input, output]. FromCacheJson reads index 0 then 1, so this
        // order must stay.
        var prices = new JsonObject();
        foreach (var (providerId, provider) in Prices)
        {
            var models = new JsonObject();
            foreach (var (model, price) in provider)
                models[model] = new JsonArray(price.InputPer1M, price.OutputPer1M);
            prices[providerId] = models;
        }

        // "O" keeps the UTC kind, and RoundtripKind restores it, so the staleness arithmetic still
        // compares UTC with UTC after a restart.
        return new JsonObject
        {
            ["source"] = SourceUrl,
            ["checkedUtc"] = CheckedUtc.ToString("O"),
            ["etag"] = ETag,
            ["prices"] = prices,
        }.ToJsonString();
    }

    /// <summary>
    /// Any malformed part discards the whole cache and returns null, so the next refresh downloads
    /// a fresh list.
    /// </summary>
    public static PriceList? FromCacheJson(string json)
    {
        try
        {
            var root = JsonNode.Parse(json)!.AsObject();
            var prices = root["prices"]!.AsObject();

            var list = new PriceList
            {
                CheckedUtc = DateTime.Parse((string)root["checkedUtc"]!, null, DateTimeStyles.RoundtripKind),
                ETag = (string?)root["etag"],
            };

            foreach (var (providerId, node) in prices)
            {
                // The comparer is not stored in the JSON, so case-insensitive matching is set up
                // again here.
                var models = new Dictionary<string, ModelPrice>(StringComparer.OrdinalIgnoreCase);
                foreach (var (model, pair) in node!.AsObject())
                    models[model] = new ModelPrice((decimal)pair![0]!, (decimal)pair[1]!);

                list.Prices[providerId] = models;
            }

            return list;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or NullReferenceException or ArgumentException)
        {
            return null;
        }
    }
}

/// <summary>
/// One price and when it was checked, so every estimate can say how fresh it is.
/// </summary>
public sealed record PriceInfo(ModelPrice Price, DateTime CheckedUtc);

/// <summary>
/// What the API itself said a rewrite cost, not our estimate of it.
/// </summary>
public sealed record ActualCost(decimal Usd, DateTime Utc);

/// <summary>
/// Looks up what a model costs and keeps it current.
///
/// The work, downloading a large price file, is done off the calling thread and guarded against two
/// checks running at once, and the file is checked at most once a day, so restarting the app inside
/// one day does not ask for it again.
/// </summary>
public sealed class PriceService
{
    /// <summary>
    /// Checked daily but shown for up to StaleAfter, so a machine offline for a week still shows
    /// estimates.
    /// </summary>
    public static readonly TimeSpan CheckEvery = TimeSpan.FromDays(1);

    /// <summary>
    /// An estimate is never shown once its prices are older than this, because an answer is no
    /// better than the data it came from.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromDays(14);

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(60);

    private readonly HttpClient _http;
    private readonly string _cacheFile;
    private readonly ILog _log;
    private readonly Func<DateTime> _now;
    /// <summary>
    /// Keyed "provider|trimmed model" case-insensitively. Kept in memory only, and a newer cost
    /// replaces the older one.
    /// </summary>
    private readonly Dictionary<string, ActualCost> _actual = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    /// <summary>
    /// _list is read and replaced only under _gate. _refreshing is a 0/1 flag changed only through
    /// Interlocked.
    /// </summary>
    private PriceList? _list;
    private bool _loaded;
    private int _refreshing;

    public PriceService(HttpClient http, string cacheFile, ILog log, Func<DateTime>? utcNow = null)
    {
        _http = http;
        _cacheFile = cacheFile;
        _log = log;
        // The clock must return UTC, since it is compared with CheckedUtc.
        _now = utcNow ?? (() => DateTime.UtcNow);
        Enabled = true;
    }

    /// <summary>
    /// Only Lookup checks this. Refreshing still runs when it is false.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Raised from the refresh continuation, which may not be the UI thread. It fires only after
    /// a new list, or a confirmed one's check time, is in memory and saved.
    /// </summary>
    public event EventHandler? Updated;

    /// <summary>The price list on disk, when one is there.</summary>
    public PriceList? Current
    {
        get
        {
            EnsureLoaded();
            lock (_gate) return _list;
        }
    }

    /// <summary>
    /// The price for a model, or <c>null</c> when there is no recent one to show. Never stale.
    /// </summary>
    public PriceInfo? Lookup(string providerId, string? model)
    {
        if (!Enabled || Current is not { } list)
            return null;

        // For example, prices checked 15 days ago return null even though the model is listed.
        if (_now() - list.CheckedUtc > StaleAfter)
            return null;

        var price = list.Find(providerId, model);
        return price is null ? null : new PriceInfo(price, list.CheckedUtc);
    }

    public void RecordActualCost(string providerId, string model, decimal usd)
    {
        lock (_gate)
            _actual[providerId + "|" + model?.Trim()] = new ActualCost(usd, _now());
    }

    public ActualCost? LastActualCost(string providerId, string? model)
    {
        lock (_gate)
            return model is not null && _actual.TryGetValue(providerId + "|" + model.Trim(), out var cost) ? cost : null;
    }

    /// <summary>
    /// Fetches the price list again when it is missing or older than a day. Never prompts and never throws:
    /// a machine without a connection simply keeps the prices it has.
    /// </summary>
    public async Task RefreshIfDueAsync(CancellationToken cancellationToken = default)
    {
        // The whole of this runs in the background, but its completion continuations do not necessarily
        // leave the thread it was issued on. Only one check runs at a time, and leaving the flag set
        // would mean no prices are updated again until the app is restarted.
        if (Interlocked.CompareExchange(ref _refreshing, 1, 0) != 0)
            return;

        try
        {
            DateTime now = _now();
            // Loading the cache first lets a snapshot from earlier in the day stop a download
            // after a restart.
            EnsureLoaded();

            // Decide inside the lock, then release it before the network work below.
            bool download = false;
            lock (_gate)
                if (_list is null || now - _list.CheckedUtc >= CheckEvery)
                    download = true;

            if (download)
            {
                string? etag;
                // Copied under the lock, because another thread may replace _list in the meantime.
                lock (_gate) etag = _list?.ETag;

                using var request = new HttpRequestMessage(HttpMethod.Get, PriceList.SourceUrl);

                // models.dev is served through Cloudflare, which declines the library's default User-Agent
                // as a bot, so this one host is asked with a browser identifier. It is the host only:
                // every provider call is still sent with the identifier they all expect.
                request.Headers.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) AiHotkey");

                // A repeat of the check sends the tag of what we already have, and a server that agrees
                // answers with no body at all. A download, not the check itself, is the expensive part.
                if (etag is not null)
                    request.Headers.TryAddWithoutValidation("If-None-Match", etag);

                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(RequestTimeout);

                // Reading only the headers first lets the large body stream into the parser
                // without being buffered whole.
                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);

                // A 304 keeps the list; only its CheckedUtc moves on, below.
                if (response.StatusCode != System.Net.HttpStatusCode.NotModified)
                {
                    // Any other failure status throws into the catch below and is logged.
                    response.EnsureSuccessStatusCode();
                    await using var content = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);

                    // CheckedUtc is taken after the body is read, not when the check started.
                    var fetched = PriceList.ParseModelsDev(content, _now(), response.Headers.ETag?.Tag);

                    // A file that gives us nothing is not worth replacing a good snapshot.
                    if (fetched.Prices.Count > 0)
                    {
                        _log.Info($"Model prices updated for {fetched.Prices.Count} providers.");
                        // Memory is updated before the file. If the write throws, the new prices
                        // stay in use for this session, but Updated is not raised.
                        lock (_gate) _list = fetched;
                        File.WriteAllText(_cacheFile, fetched.ToCacheJson());
                        Updated?.Invoke(this, EventArgs.Empty);
                    }
                }
                else
                {
                    // The server confirms the list we hold is current, so it counts as checked now,
                    // in memory and in the cache.
                    string json;
                    lock (_gate) { _list!.CheckedUtc = _now(); json = _list.ToCacheJson(); }
                    File.WriteAllText(_cacheFile, json);
                    Updated?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        catch (Exception ex)
        {
            // A machine without a connection or a file that moved: none of these is worth a dialog,
            // so the last good prices stay in use. A price file this large is most often VPN or
            // antivirus traffic inspection in the way, so it is logged in full for a bug report.
            _log.Error($"Could not check model prices (the last saved list will be used): {LookupInterference.Describe(ex)}", ex);
        }
        finally
        {
            // Clearing the flag in finally lets a failed check be retried on a later call.
            Interlocked.Exchange(ref _refreshing, 0);
        }
    }

    private void EnsureLoaded()
    {
        lock (_gate)
        {
            if (_loaded)
                return;

            // Set before reading, so a missing, unreadable or malformed file is tried once per
            // instance and leaves _list null.
            _loaded = true;
            try { if (File.Exists(_cacheFile)) _list = PriceList.FromCacheJson(File.ReadAllText(_cacheFile)); }
            catch (IOException ex) { _log.Warn($"Could not read the saved model price list: {ex.Message}"); }
        }
    }
}
