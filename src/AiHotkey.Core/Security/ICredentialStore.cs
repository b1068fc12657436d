/*
 * Stores API keys per provider, keyed by the ProviderIds values.
 */
namespace AiHotkey.Core.Security;

public interface ICredentialStore
{
    string? GetApiKey(string providerId);

    void SetApiKey(string providerId, string apiKey);

    void DeleteApiKey(string providerId);
}
