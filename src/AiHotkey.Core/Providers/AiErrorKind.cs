/*
 * Kinds of provider failure; a cancelled request surfaces as AiProviderException with Cancelled.
 */
namespace AiHotkey.Core.Providers;

public enum AiErrorKind
{
    Configuration,
    Network,
    Timeout,
    Authentication,
    RateLimited,
    ProviderError,
    InvalidResponse,
    EmptyResponse,
    Truncated,
    Cancelled
}
