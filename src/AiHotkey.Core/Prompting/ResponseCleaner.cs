using System.Text.RegularExpressions;

namespace AiHotkey.Core.Prompting;

/// <summary>
/// Turns raw model output into the text that should replace the selection. Models ignore
/// "return only the text" often enough that de-preambling must live here in normalization, not in
/// paste-preview orchestration.
/// </summary>
/// <remarks>
/// Every rule errs toward leaving text alone. A false strip (eating a legitimate opening phrase) is
/// as damaging as a missed one.
/// </remarks>
public static partial class ResponseCleaner
{
    public static string Clean(string response, string original, string tag = PromptBuilder.DefaultTag)
    {
        // Whitespace-only output is returned as empty, without restoring the original's
        // surrounding whitespace.
        if (string.IsNullOrWhiteSpace(response))
            return string.Empty;

        var text = response.Trim();

        // Reasoning channels first: they can contain angle brackets that confuse the tag logic.
        text = ThinkBlock().Replace(text, string.Empty).Trim();

        var opening = "<" + tag + ">";
        var closing = "</" + tag + ">";

        // The opening tag is stripped only at the very start and the closing tag only at the very
        // end, so a tag mentioned inside the text survives. Each one is stripped independently, so
        // a lone echo of either is still removed.
        if (text.StartsWith(opening, StringComparison.OrdinalIgnoreCase))
            text = text[opening.Length..].TrimStart();
        if (text.EndsWith(closing, StringComparison.OrdinalIgnoreCase))
            text = text[..^closing.Length].TrimEnd();

        // A preamble is the model talking ABOUT the text ("Here's your rewrite:"), so it is only ever
        // plausible as the first line. It is skipped when the original itself opens with such a line,
        // so a text that legitimately begins that way keeps its first line.
        var originalText = original.Trim();
        // If the original itself starts with a preamble-like line, the output is never
        // de-preambled.
        if (!Preamble().IsMatch(originalText))
        {
            var match = Preamble().Match(text);
            // The match must be at index 0 and must leave text after it, so an output made only of
            // "Sure:" is kept rather than emptied.
            if (match.Success && match.Index == 0 && text.Length > match.Length)
                text = text[match.Length..].TrimStart();
        }

        // Only unwrap a fence the original did not have. Code rewriting is a real use, and correct
        // outputs of it would otherwise lose their fences.
        if (!originalText.StartsWith("```", StringComparison.Ordinal) &&
            text.StartsWith("```", StringComparison.Ordinal) &&
            text.EndsWith("```", StringComparison.Ordinal) &&
            text.Length >= 6)
        {
            // Without a newline the fence is left as it is, because there would be no opening
            // fence line to remove. For example, "```text```" stays unchanged.
            var openEnd = text.IndexOf('\n');
            if (openEnd > 0)
                text = text[(openEnd + 1)..^3].Trim();
        }

        text = StripWrappingQuotes(text, originalText);
        text = text.Trim();

        if (text.Length == 0)
            return string.Empty;

        text = NormalizeNewlines(text);

        // The original's leading and trailing whitespace is put back around the result, so replacing
        // the selection keeps its surrounding layout.
        var startRun = original[..^original.TrimStart().Length];
        // The original's leading and trailing whitespace is taken from the untrimmed original. For
        // example, "  hi\n" gives "  " and "\n", which wrap the result as "  " + text + "\r\n".
        var endRun = original[original.TrimEnd().Length..];
        return NormalizeNewlines(startRun) + text + NormalizeNewlines(endRun);
    }

    /// <summary>
    /// Models switch between \n and \r\n from run to run; the result always uses CRLF.
    /// </summary>
    public static string NormalizeNewlines(string s) => LineBreak().Replace(s, "\r\n");

    /// <summary>
    /// Removes a pair of wrapping quotes only when the model added them: not when the original was
    /// wrapped in the same pair, and not when the inner text contains that quote character.
    /// </summary>
    private static string StripWrappingQuotes(string text, string originalTrimmed)
    {
        // Only the first pair that matches both ends is considered. At most one layer of quotes is
        // removed.
        foreach (var (open, close) in new[] { ('"', '"'), ('“', '”'), ('\'', '\''), ('‘', '’') })
        {
            if (text.Length >= 2 && text[0] == open && text[^1] == close)
            {
                var originalWasWrapped = originalTrimmed.Length >= 2
                    && originalTrimmed[0] == open && originalTrimmed[^1] == close;
                var inner = text[1..^1];
                // If the quote character appears inside, the outer quotes could belong to the
                // content, as in "a" and "b", so the text is kept whole.
                if (!originalWasWrapped && inner.IndexOf(open) < 0 && inner.IndexOf(close) < 0)
                    return inner;
            }
        }
        return text;
    }

    /// <summary>
    /// The lazy match removes each think block separately. An unclosed think block is left in
    /// place.
    /// </summary>
    [GeneratedRegex(@"<think>.*?</think>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex ThinkBlock();

    /// <summary>
    /// Narration about the rewrite ("Here's the rewritten text:", "Sure, ...:") on a single first
    /// line ending in a colon, together with the line breaks after it.
    /// </summary>
    [GeneratedRegex(@"^(?:here(?:'s| is| are)|sure|certainly|of course)\b[^\r\n]{0,100}:[ \t]*(?:\r?\n)+", RegexOptions.IgnoreCase)]
    private static partial Regex Preamble();

    /// <summary>
    /// The \r\n alternative comes first so CRLF becomes one break rather than two.
    /// </summary>
    [GeneratedRegex(@"\r\n|\r|\n")]
    private static partial Regex LineBreak();
}
