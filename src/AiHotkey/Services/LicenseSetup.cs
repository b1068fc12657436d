using AiHotkey.Core.Licensing;
using AiHotkey.Core.Logging;
using AiHotkey.Core.Settings;
using Microsoft.Win32;

namespace AiHotkey.Services;

/// <summary>Licence state kept under the current user's registry key.</summary>
public sealed class RegistryLicenseStorage : ILicenseStorage
{
    private const string KeyPath = @"Software\AI Hotkey";

    public string? Read(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        // A value of a non-string type reads as null, the same as a missing one.
        return key?.GetValue(name) as string;
    }

    public void Write(string name, string? value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath, true);
        if (value is null)
        {
            // Null means remove. A value that is already gone is not an error.
            key.DeleteValue(name, throwOnMissingValue: false);
        }
        else
        {
            key.SetValue(name, value);
        }
    }
}

/// <summary>Licence state kept in hidden plain files.</summary>
public sealed class FileLicenseStorage(string directory) : ILicenseStorage
{
    private string PathFor(string name) => Path.Combine(directory, name + ".dat");

    public string? Read(string name)
    {
        var path = PathFor(name);
        // Trimmed, so a trailing newline in the file does not change the stored value.
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }

    public void Write(string name, string? value)
    {
        var path = PathFor(name);
        if (value is null)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            return;
        }

        // The directory is created when needed and marked hidden on every write.
        Directory.CreateDirectory(directory).Attributes |= FileAttributes.Hidden;
        if (File.Exists(path))
        {
            // Overwriting a hidden or read-only file throws, so its attributes are reset first.
            File.SetAttributes(path, FileAttributes.Normal);
        }

        File.WriteAllText(path, value);
    }
}

public static class LicenseSetup
{
    public static LicenseManager Create(AppPaths paths, ILog log)
    {
        // The registry first, then a hidden copy under local application data, and in
        // portable mode one more beside the app's data.
        var storages = new List<ILicenseStorage>
        {
            new RegistryLicenseStorage(),
            new FileLicenseStorage(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AI Hotkey",
                "state")),
        };

        // Portable mode adds a third copy. Every storage in the list is handed to the manager.
        if (paths.IsPortable)
        {
            storages.Add(new FileLicenseStorage(Path.Combine(paths.DataDirectory, "state")));
        }

        return new LicenseManager(
            storages,
            MachineSecret(),
            AiHotkey.Core.Licensing.LicensePublicKey.Load(),
            log);
    }

    /// <summary>
    /// Ties the trial to this machine through its MachineGuid, or the machine name when
    /// that cannot be read.
    /// </summary>
    private static byte[] MachineSecret()
    {
        string? machineGuid = null;
        try
        {
            // The 64-bit view makes a 32-bit process read the same MachineGuid as a 64-bit one.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machineGuid = key?.GetValue("MachineGuid") as string;
        }
        catch
        {
            // Falls through to the machine name.
        }

        // Changing the prefix, or whether the GUID or the machine name is used, changes the secret
        // on every machine.
        return System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("AIHotkey.trial.v1|" + (machineGuid ?? Environment.MachineName)));
    }
}
