using System.Net.Http;
using System.Security.Authentication;

namespace AiHotkey.Core.Pricing;

/// <summary>
/// Names the likely cause of a failed price download in a few words, so a log line sent with a bug
/// report says what was in the way rather than only that something was.
/// </summary>
public static class LookupInterference
{
    /// <summary>A short cause for <paramref name="ex"/>: TLS, timeout, name or connection, HTTP status, else its message.</summary>
    public static string Describe(Exception ex)
    {
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is AuthenticationException || e is HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError })
            {
                return "TLS or certificate failure; traffic inspection by a VPN or antivirus is the usual cause";
            }
        }
        return ex switch
        {
            OperationCanceledException or TimeoutException => "the request timed out",
            HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError } h
                => "name or connection failure: " + h.Message,
            HttpRequestException { StatusCode: { } status } => $"HTTP {(int)status} {status}",
            _ => ex.Message,
        };
    }
}
