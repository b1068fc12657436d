/*
 * In-memory ICredentialStore keyed by provider id: an unknown id reads as null, and deleting an
 * absent one does nothing.
 */
using AiHotkey.Core.Security;

namespace AiHotkey.Core.Tests;

internal sealed class MemoryCredentials : ICredentialStore
{
    private readonly Dictionary<string, string> _keys = [];

    public string? GetApiKey(string providerId) => _keys.GetValueOrDefault(providerId);

    public void SetApiKey(string providerId, string apiKey) => _keys[providerId] = apiKey;

    public void DeleteApiKey(string providerId) => _keys.Remove(providerId);
}
