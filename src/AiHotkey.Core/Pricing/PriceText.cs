using System.Globalization;

namespace AiHotkey.Core.Pricing;

/// <summary>
/// Turns a price into what you read. Keeping the arithmetic here means the settings page, the
/// rewrite window and a test all say the same thing for the same model.
/// </summary>
public static class PriceText
{
    /// <summary>
    /// How large a paragraph rewrite is taken to be, counting the words AI Hotkey sends round it:
    /// the Purpose and Rules of the trigger, the character sheets, and what the model says back.
    /// </summary>
    public const int ParagraphInputTokens = 1350;
    /// <summary>
    /// Together with ParagraphInputTokens, this feeds both ParagraphRewriteUsd and the Basis text,
    /// so changing it changes both.
    /// </summary>
    public const int ParagraphOutputTokens = 120;

    public const string Free = "Free: runs on your PC.";

    /// <summary>
    /// Worth a few words, not a dollar figure, since what one costs varies with how much you send.
    /// Two decimal places hides it altogether.
    /// </summary>
    public static decimal ParagraphRewriteUsd(ModelPrice p) =>
        (ParagraphInputTokens * p.InputPer1M + ParagraphOutputTokens * p.OutputPer1M) / 1_000_000m;

    public static string Estimate(PriceInfo info)
    {
        decimal input = info.Price.InputPer1M;
        decimal output = info.Price.OutputPer1M;

        return $"About {PerMillion(input)} per 1M input · {PerMillion(output)} per 1M output tokens" +
               $" · roughly {Small(ParagraphRewriteUsd(info.Price))} per paragraph rewrite";
    }

    /// <summary>
    /// The check time is converted to local time but formatted in invariant culture, so month names
    /// are always English.
    /// </summary>
    public static string Source(PriceInfo info) =>
        $"Estimate from a public price list ({PriceList.SourceName}), checked " +
        $"{info.CheckedUtc.ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture)}.";

    public static string Basis =>
        $"A paragraph rewrite is roughly {ParagraphInputTokens:N0} tokens in (mostly AI Hotkey's own instructions) and {ParagraphOutputTokens} out. " +
        "Providers count tokens a little differently, and some charge less for repeated instructions, so the " +
        "real cost can be lower. The provider's own pricing page is the final word.";

    public static string Actual(ActualCost cost, string providerName) =>
        $"Last rewrite cost {Small(cost.Usd)} (reported by {providerName}).";

    /// <summary>
    /// $1 and up drops trailing zeros: 3 → "$3", 2.5 → "$2.5". Below $1 at least two places are
    /// shown: 0.15 → "$0.15", 0.075 → "$0.075".
    /// </summary>
    public static string PerMillion(decimal usd)
    {
        return "$" + (usd >= 1m
            ? usd.ToString("0.##", CultureInfo.InvariantCulture)
            : usd.ToString("0.00#", CultureInfo.InvariantCulture));
    }

    public static string Small(decimal usd)
    {
        // Zero or a negative reported cost reads as "$0".
        if (usd <= 0m)
            return "$0";

        if (usd < 0.0001m)
            return "less than $0.0001";

        // Cents are rounded half away from zero: 0.125 → "$0.13".
        if (usd >= 0.01m)
            return "$" + decimal.Round(usd, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);

        // Keeps one significant digit. For 0.00585, log10 ≈ -2.23, the floor is -3, so 3 places
        // give "$0.006". Inputs here lie in [0.0001, 0.01), so this is 2 to 4 places.
        int significant = -(int)Math.Floor(Math.Log10((double)usd));
        return "$" + decimal.Round(usd, significant, MidpointRounding.AwayFromZero).ToString("0.#####", CultureInfo.InvariantCulture);
    }

    /// <summary>One clean link, not a guess: every provider publishes its prices on its own site.</summary>
    public static IReadOnlyDictionary<string, string> PricingPages { get; } = new Dictionary<string, string>
    {
        ["openai"] = "https://developers.openai.com/api/docs/pricing",
        ["anthropic"] = "https://claude.com/pricing#api",
        ["xai"] = "https://docs.x.ai/developers/models",
        ["gemini"] = "https://ai.google.dev/gemini-api/docs/pricing",
        ["deepseek"] = "https://api-docs.deepseek.com/quick_start/pricing/",
        ["mistral"] = "https://mistral.ai/pricing/",
        ["together"] = "https://www.together.ai/pricing",
        ["fireworks"] = "https://fireworks.ai/pricing",
        ["cerebras"] = "https://www.cerebras.ai/pricing",
        ["openrouter"] = "https://openrouter.ai/models",
        ["cometapi"] = "https://www.cometapi.com/pricing/",
    };
}
