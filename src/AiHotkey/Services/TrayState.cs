namespace AiHotkey.Services;

/// <summary>What the tray icon shows; each state has its own glyph.</summary>
public enum TrayState
{
    Ready,
    Processing,
    Error,
    Disabled
}
