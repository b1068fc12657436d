namespace AiHotkey.Services;

public enum CaptureOutcome
{
    Captured,
    NothingCopied,
    NoText,
    Cancelled,
}

/// <param name="Outcome">Whether acquisition succeeded, and why not if it did not.</param>
/// <param name="Text">The captured text; present only when <see cref="Outcome"/> is <see cref="CaptureOutcome.Captured"/>.</param>
public sealed record CaptureResult(CaptureOutcome Outcome, string? Text)
{
    /// <summary>
    /// True only for Captured; Text is non-null exactly then.
    /// </summary>
    public bool Success => Outcome == CaptureOutcome.Captured;
}
