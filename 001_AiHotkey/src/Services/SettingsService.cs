using System.Text.Json;
using AiHotkey.Core.Logging;
using AiHotkey.Core.Prompting;
using AiHotkey.Core.Settings;

namespace AiHotkey.Services;

/// <summary>
/// Loads and saves settings.json. A missing or unreadable file gives the defaults rather than a
/// failed start, and never-edited copies of older shipped prompts move to the current wording.
/// </summary>
public sealed class SettingsService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _file;
    private readonly ILog _log;

    public SettingsService(string file, ILog log)
    {
        _file = file;
        _log = log;
        Current = Load();
        if (PromptUpgrade.Apply(Current))
        {
            _log.Info("Upgraded unedited built-in prompts to the current wording.");
            Save();
        }
    }

    /// <summary>The settings in use.</summary>
    public AppSettings Current { get; private set; }

    private AppSettings Load()
    {
        try
        {
            if (File.Exists(_file) && JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_file), Options) is { Actions.Count: > 0 } loaded)
            {
                return loaded;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _log.Error("Could not read the settings; the defaults are used.", ex);
        }
        return new AppSettings();
    }

    /// <summary>Writes <see cref="Current"/>; a failure is logged, and the settings stay in use for this session.</summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(Current, Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Error("Could not save the settings.", ex);
        }
    }
}
