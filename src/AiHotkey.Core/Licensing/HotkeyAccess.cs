using AiHotkey.Core.Settings;

namespace AiHotkey.Core.Licensing;

/// <summary>
/// What the licence allows, as plain rules, so the page, the capture and the service cannot disagree.
/// </summary>
public static class HotkeyAccess
{
    /// <summary>The first <c>1 + allowed</c> actions are live: the first one free, then as many as you bought.</summary>
    public static bool IsAllowed(int index, LicenseState license) => index == 0 || index <= license.AllowedProHotkeys;

    /// <summary>
    /// With 2 bought, indices 0 to 2 are live and index 3 is parked. An action not in the list
    /// gives IndexOf -1, which IsAllowed treats as allowed, so it is not parked.
    /// </summary>
    public static bool IsParked(AppSettings settings, HotkeyAction action, LicenseState license) =>
        !IsAllowed(settings.Actions.IndexOf(action), license);

    /// <summary>Every action that is live, in order.</summary>
    public static IEnumerable<HotkeyAction> Live(AppSettings settings, LicenseState license) =>
        settings.Actions.Where((a, i) => a.Hotkey is not null && (i == 0 || (a.Enabled && IsAllowed(i, license))));

    /// <summary>Whether the user can add another hotkey at all: the cap of 20, and the one they paid for.</summary>
    public static bool CanAddProHotkey(AppSettings settings, LicenseState license) =>
        settings.Actions.Count < 20 && settings.Actions.Count - 1 < license.AllowedProHotkeys;

    /// <summary>How many actions beyond the licence are kept but parked, so the page can say so.</summary>
    public static int ParkedCount(AppSettings settings, LicenseState license) =>
        Math.Max(0, settings.Actions.Count - 1 - license.AllowedProHotkeys);
}
