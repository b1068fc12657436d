namespace AiHotkey.Core.Settings;

/// <summary>How the interface picks light or dark.</summary>
public enum AppearanceMode
{
    /// <summary>Follows Windows.</summary>
    MatchWindows,
    /// <summary>
    /// Forces light regardless of Windows.
    /// </summary>
    Light,
    Dark
}
