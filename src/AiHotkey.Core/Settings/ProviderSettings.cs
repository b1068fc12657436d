using AiHotkey.Core.Providers;

namespace AiHotkey.Core.Settings;

/// <summary>
/// The saved connection for one provider, shared by every action that uses it, so an endpoint or
/// HTTP choice is set once rather than per hotkey.
/// </summary>
public sealed class ProviderSettings
{
    public string BaseUrl { get; set; } = "";

    /// <summary>The model an action uses when it names none of its own.</summary>
    public string Model { get; set; } = "";

    public int TimeoutSeconds { get; set; } = ProviderDescriptor.StandardTimeoutSeconds;

    /// <summary>The user's explicit choice to allow plain HTTP to a non-loopback host.</summary>
    public bool AllowInsecureHttp { get; set; }
}
