namespace AiHotkey.Core.Providers;

/// <summary>A provider or configuration problem, with an optional technical detail and HTTP status.</summary>
public sealed class AiProviderException : Exception
{
    /// <summary>Creates the exception.</summary>
    public AiProviderException(AiErrorKind kind, string message, string? detail = null, int? statusCode = null, Exception? inner = null)
        : base(message, inner)
    {
        // Kind is the field that decides handling, for example the Flex capacity and token-field
        // checks; the message is meant for the user.
        Kind = kind;
        Detail = detail;
        StatusCode = statusCode;
    }

    /// <summary>What kind of failure this is.</summary>
    public AiErrorKind Kind { get; }

    /// <summary>Technical detail from the provider, if any.</summary>
    public string? Detail { get; }

    /// <summary>The HTTP status code, if any.</summary>
    public int? StatusCode { get; }

    /// <inheritdoc />
    public override string ToString()
        => $"{nameof(AiProviderException)} [{Kind}{(StatusCode is { } code ? $" HTTP {code}" : "")}]: {Message}"
           + (Detail is null ? "" : Environment.NewLine + "  Detail: " + Detail)
           + (InnerException is null ? "" : $"{Environment.NewLine}  Inner: {InnerException}");
}
