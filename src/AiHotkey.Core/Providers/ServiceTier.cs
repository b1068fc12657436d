namespace AiHotkey.Core.Providers;

/// <summary>Which service tier a completion requests. Only meaningful where the backend offers more than one.</summary>
public enum ServiceTier
{
    /// <summary>Default tier; omitted from the request.</summary>
    Standard,
    /// <summary>OpenAI's slower, cheaper tier.</summary>
    Flex,
    /// <summary>OpenAI's faster, higher-priced tier.</summary>
    Priority
}
