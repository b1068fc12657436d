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

    /// <summary>The settings in use; the settings window replaces them with its saved copy.</summary>
    public AppSettings Current { get; set; }

    /// <summary>
    /// A deep copy of <see cref="Current"/> to edit, so Cancel drops the edits. The registration
    /// flags are not part of the file, so they are copied across by hand.
    /// </summary>
    public AppSettings CloneCurrent()
    {
        var copy = JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(Current, Options), Options)!;
        foreach (var action in copy.Actions)
        {
            action.NeedsAttention = Current.Actions.Any(a => a.Id == action.Id && a.NeedsAttention);
        }
        return copy;
    }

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
