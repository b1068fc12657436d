namespace AiHotkey.Core.Licensing;

/// <summary>
/// Product facts: trial length, prices, links, markers and hotkey limits.
/// </summary>
public static class Product
{
    /// <summary>Days of unlimited use from first run, counted whole calendar days.</summary>
    public const int TrialDays = 14;

    /// <summary>Further days after the trial ends, before it expires.</summary>
    public const int GraceDays = 3;

    /// <summary>The Standard purchase price, as shown to the user.</summary>
    public const string Price = "$29";

    /// <summary>Retail price of the Pro edition.</summary>
    public const string ProPrice = "$49";

    /// <summary>The Pro upgrade price for Standard owners.</summary>
    public const string ProUpgradePrice = "$20";

    /// <summary>Hotkeys the Pro edition allows.</summary>
    public const int MaxHotkeys = 20;

    /// <summary>Hotkeys a Pro trial allows.</summary>
    public const int ProTrialHotkeys = 4;

    /// <summary>Where a Standard copy is bought.</summary>
    public const string PurchaseUrl = "https://vendor.example/AIHotkey/";

    /// <summary>Where a Standard owner buys the Pro upgrade.</summary>
    public const string ProUpgradeUrl = "https://vendor.example/AIHotkey/upgrade";

    /// <summary>The refer-a-friend page.</summary>
    public const string ReferUrl = "https://vendor.example/AIHotkey/refer";

    /// <summary>Licence terms.</summary>
    public const string EulaUrl = "https://vendor.example/eula";

    /// <summary>The version of the terms this build agrees to; it is recorded with every activation.</summary>
    public const string EulaDate = "25 September 2026";

    /// <summary>Support address.</summary>
    public const string SupportEmail = "support@vendor.example";

    /// <summary>The page that explains the elevated-host paste fallback.</summary>
    public const string PastedTextHelpUrl = "https://vendor.example/AIHotkey/#pasted-text";

    /// <summary>Marker put in front of a result produced by an unlicensed copy's Test button.</summary>
    public const string TrialMarker = "[Trial Version] ";

    /// <summary>Marker for results produced by a Pro trial copy.</summary>
    public const string ProTrialMarker = "[Pro Trial] ";

    /// <summary>Short label for the Standard edition.</summary>
    public const string StandardSummary = "1 hotkey";

    /// <summary>Short label for the Pro edition.</summary>
    public const string ProSummary = "Up to 20 hotkeys, each with its own prompt, provider and model";

    /// <summary>The Pro upgrade link, with the license id appended when it holds any usable characters.</summary>
    public static string UpgradeUrlFor(string? licenseId)
    {
        // An empty upgrade URL yields an empty link rather than a bare query string.
        if (ProUpgradeUrl.Length == 0) return "";

        // Only ASCII letters, digits, hyphen and underscore are kept, capped at 200, so the id
        // needs no URL escaping.
        var clean = new string((licenseId ?? "").Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_').Take(200).ToArray());
        // Example: "AB 12/x" becomes "AB12x" and is appended as ?license=AB12x; an id with no
        // usable characters gives the plain URL.
        return clean.Length == 0 ? ProUpgradeUrl : ProUpgradeUrl + "?license=" + clean;
    }
}
