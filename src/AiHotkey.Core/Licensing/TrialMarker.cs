namespace AiHotkey.Core.Licensing;

/// <summary>
/// Marks a result the Test button produced on an unlicensed trial copy, keeping the text's own leading whitespace first.
/// </summary>
public static class TrialMarker
{
    /// <param name="text">The provider's answer.</param>
    public static string Apply(string text) => Apply(text, Product.TrialMarker);

    /// <summary>
    /// The marker goes after the leading whitespace, so "  hi" becomes "  [Trial Version] hi".
    /// </summary>
    public static string Apply(string text, string marker)
    {
        // An all-whitespace text counts as all lead, so the marker goes at the end.
        var lead = text.Length - text.TrimStart().Length;
        return text[..lead] + marker + text[lead..];
    }
}
