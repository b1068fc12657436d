namespace AiHotkey.Services;

/// <summary>
/// Where the app keeps its files: under the user's roaming application data, or, for a portable
/// copy (a file named <c>portable</c> beside the executable), in a Data folder beside it so the
/// copy carries its settings with it.
/// </summary>
public sealed class AppPaths
{
    public AppPaths()
    {
        IsPortable = File.Exists(Path.Combine(AppContext.BaseDirectory, "portable"));
        DataDirectory = IsPortable
            ? Path.Combine(AppContext.BaseDirectory, "Data")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AI Hotkey");
    }

    public bool IsPortable { get; }

    public string DataDirectory { get; }

    public string LogDirectory => Path.Combine(DataDirectory, "logs");

    public string SettingsFile => Path.Combine(DataDirectory, "settings.json");
}
