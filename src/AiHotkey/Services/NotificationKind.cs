namespace AiHotkey.Services;

/// <summary>The balloon's icon; Error also puts the tray into its error state.</summary>
public enum NotificationKind
{
    Info,
    Warning,
    Error
}
