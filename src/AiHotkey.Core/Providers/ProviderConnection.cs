namespace AiHotkey.Core.Providers;

/// <summary>
/// Where and as whom one provider instance talks. Built per request from validated settings, so a
/// provider never sees an endpoint that <see cref="EndpointPolicy"/> refused.
/// </summary>
/// <param name="BaseUri">The API root; request paths are resolved below it, keeping its own path.</param>
/// <param name="Model">The model id sent with each request.</param>
/// <param name="ApiKey">The key to send, or null to send none.</param>
/// <param name="Timeout">How long one request may take before it fails as a timeout.</param>
public sealed record ProviderConnection(Uri BaseUri, string Model, string? ApiKey, TimeSpan Timeout);
