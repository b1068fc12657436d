/*
 * Keeps one string value under the current user's Run registry key: the quoted path of the running
 * executable followed by --tray. IsEnabled is true only when the stored value equals that command
 * ignoring case, so an entry for another path counts as off. Apply creates the key if needed and
 * logs and returns false on any failure.
 */
using System;
using AiHotkey.Core.Logging;
using Microsoft.Win32;

namespace AiHotkey.Services;

/// <summary>
/// Registers the application in the current user's Run key so it starts in the tray at sign-in.
/// </summary>
public sealed class StartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string ValueName = "AI Hotkey";

    private readonly ILog _log;

    public StartupService(ILog log)
    {
        _log = log;
    }

    private static string Command => $"\"{Environment.ProcessPath}\" --tray";

    public bool IsEnabled()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(ValueName) is string value
            && value.Equals(Command, StringComparison.OrdinalIgnoreCase);
    }

    public bool Apply(bool enabled)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey, true);
            if (enabled)
            {
                key.SetValue(ValueName, Command);
            }
            else if (key.GetValue(ValueName) != null)
            {
                // The null check and throwOnMissingValue: false keep an absent entry from counting
                // as a failure.
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
            return true;
        }
        catch (Exception ex)
        {
            _log.Error("Could not update the Windows startup entry.", ex);
            return false;
        }
    }
}
