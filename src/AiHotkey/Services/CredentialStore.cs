using AiHotkey.Core.Security;
using Meziantou.Framework.Win32;

namespace AiHotkey.Services;

/// <summary>
/// API keys in Windows Credential Manager, one generic credential per provider id, so a key never
/// sits in settings.json and is protected by the user's Windows sign-in.
/// </summary>
public sealed class CredentialStore : ICredentialStore
{
    private static string Target(string providerId) => "AI Hotkey/" + providerId;

    public string? GetApiKey(string providerId) => CredentialManager.ReadCredential(Target(providerId))?.Password;

    public void SetApiKey(string providerId, string apiKey)
        => CredentialManager.WriteCredential(Target(providerId), providerId, apiKey, CredentialPersistence.LocalMachine);

    public void DeleteApiKey(string providerId) => CredentialManager.TryDeleteCredential(Target(providerId));
}
