namespace AiHotkey.Services;

/// <summary>How a replacement paste ended.</summary>
public enum PasteOutcome
{
    /// <summary>The target read the rewritten text.</summary>
    Pasted,

    /// <summary>The target never read it; the text was left on the clipboard.</summary>
    NotConfirmed,

    /// <summary>The clipboard could not be taken, so nothing was pasted.</summary>
    ClipboardUnavailable
}
