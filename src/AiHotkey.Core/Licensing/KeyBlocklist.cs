namespace AiHotkey.Core.Licensing;

/// <summary>
/// Keys handed down after a shop was stolen from, so a copied paper licence stops working.
///
/// The shipped list starts empty, and that is deliberate: every licence the shop has printed
/// so far is one somebody may be holding, and revoking them now would punish only the people
/// who paid. The mechanism is here so that, the first time a key does go, the fix is adding a
/// line rather than anything else. What goes here is the full text of a key, spaces and all.
/// </summary>
public static class KeyBlocklist
{
    /// <summary>
    /// Matching ignores case, but spaces must match exactly as written.
    /// </summary>
    public static readonly IReadOnlySet<string> Shipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}
