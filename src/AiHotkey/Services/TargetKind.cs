namespace AiHotkey.Services;

/// <summary>Whether the focused control can take a paste, as far as UI Automation can tell.</summary>
public enum TargetKind
{
    /// <summary>No answer; treated as not editable where that matters.</summary>
    Unknown,
    Editable,
    ReadOnly
}
