using System.Net;

namespace AiHotkey.Core.Providers;

/// <summary>
/// Decides whether a configured API endpoint may be contacted. Plain HTTP is permitted only for loopback
/// addresses, where it is commonly a local model server, or when the user explicitly allows it; any other
/// endpoint must use TLS.
/// </summary>
public static class EndpointPolicy
{
    /// <summary>
    /// Parses <paramref name="baseUrl"/> and returns it as a <see cref="Uri"/>.
    /// </summary>
    /// <param name="baseUrl">The configured base URL.</param>
    /// <param name="allowInsecureHttp">When true, plain HTTP is permitted to a non-loopback host since the user turned it on deliberately.</param>
    /// <exception cref="AiProviderException">The URL is missing, malformed, or uses a disallowed scheme or host.</exception>
    public static Uri Validate(string? baseUrl, bool allowInsecureHttp)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new AiProviderException(AiErrorKind.Configuration, "No API base URL is configured.");
        }
        // Only the trimmed URL is parsed, but the original text is quoted in the error so the user
        // sees exactly what was entered.
        if (!Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out Uri? uri))
        {
            throw new AiProviderException(AiErrorKind.Configuration, "The API base URL is not a valid address: " + baseUrl);
        }
        // Credentials written into the URL, as in user:pass@host, are refused so they cannot end
        // up in the request line or in logs.
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new AiProviderException(AiErrorKind.Configuration, "Do not put credentials in the API base URL. Use the API key field instead.");
        }
        if (uri.Scheme == Uri.UriSchemeHttps)
        {
            return uri;
        }
        if (uri.Scheme == Uri.UriSchemeHttp)
        {
            // Loopback HTTP is always allowed; any other host needs the explicit opt-in.
            if (IsLoopback(uri) || allowInsecureHttp)
            {
                return uri;
            }
            throw new AiProviderException(AiErrorKind.Configuration,
                "This endpoint uses unencrypted HTTP. Use HTTPS, or explicitly allow HTTP for this endpoint in Settings.");
        }
        // Any scheme other than http or https, for example ftp or file, ends here.
        throw new AiProviderException(AiErrorKind.Configuration, "Unsupported URL scheme '" + uri.Scheme + "'. Use https://.");
    }

    /// <summary>True when <paramref name="uri"/> targets the local machine (localhost, 127.0.0.0/8, or ::1).</summary>
    public static bool IsLoopback(Uri uri)
    {
        if (uri.IsLoopback)
        {
            return true;
        }
        // Uri.IsLoopback covers localhost; parsing the host as an address catches any other
        // 127.x.y.z literal, such as 127.0.0.2.
        return IPAddress.TryParse(uri.DnsSafeHost, out IPAddress? address) && IPAddress.IsLoopback(address);
    }

    /// <summary>True when a URL string points at the local machine.</summary>
    public static bool IsLocal(string baseUrl)
        => Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? uri) && IsLoopback(uri);
}
