namespace AiHotkey.Core.Providers;

/// <summary>Whether a provider needs an API key.</summary>
public enum ApiKeyRequirement
{
    /// <summary>Local providers; no key is sent.</summary>
    None,
    /// <summary>Key sent when saved; the request is not refused without one.</summary>
    Optional,
    /// <summary>
    /// Requests need a saved key.
    /// </summary>
    Required
}
