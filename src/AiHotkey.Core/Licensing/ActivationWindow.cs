namespace AiHotkey.Core.Licensing;

/// <summary>
/// The span in which a key may activate a new PC or a reinstall; an activation already made stays
/// valid after it ends.
/// </summary>
/// <param name="IssuedAtUtc">When the key was issued; the window opens here.</param>
/// <param name="ExpiresAtUtc">When the window closes.</param>
public sealed record ActivationWindow(DateTime IssuedAtUtc, DateTime ExpiresAtUtc)
{
    /// <summary>True from the issue instant up to, but not including, the end.</summary>
    public bool Contains(DateTime utc) => utc >= IssuedAtUtc && utc < ExpiresAtUtc;
}
