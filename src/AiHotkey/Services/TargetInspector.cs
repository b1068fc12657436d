using System;
using System.Threading.Tasks;
using AiHotkey.Core.Logging;
using Automation = System.Windows.Automation;

namespace AiHotkey.Services;

/// <summary>
/// Classifies the focused control of the target window before the clipboard is disturbed, so input that cannot
/// take a rewrite is refused here rather than accepting a copy and then failing at paste. A missing focus or a
/// failing UIA call falls back to Unknown.
/// </summary>
public static class TargetInspector
{
    /// <summary>Never long enough to take the paste path off its latency budget.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(150);

    public static async Task<TargetKind> InspectAsync(ILog log)
    {
        // Classification runs on a pool thread so a slow UIA provider cannot block the caller.
        Task<TargetKind> work = Task.Run(Classify);
        Task finished = await Task.WhenAny(work, Task.Delay(Timeout)).ConfigureAwait(true);
        // On timeout the result is Unknown and the paste proceeds unchecked.
        var kind = finished == work ? work.Result : TargetKind.Unknown;
        if (finished != work)
        {
            // The abandoned task's exception is observed so a late failure does not surface as an
            // unobserved task exception.
            _ = work.ContinueWith(
                static t => t.Exception,
                TaskContinuationOptions.OnlyOnFaulted);
        }
        log.Debug($"Target classified as {kind}{(finished == work ? "" : " (timed out)")}.");
        return kind;
    }

    private static TargetKind Classify()
    {
        try
        {
            Automation.AutomationElement? element = Automation.AutomationElement.FocusedElement;
            if (element is null)
            {
                return TargetKind.Unknown;
            }

            // A value pattern gives a direct answer about writability and takes precedence over
            // the control type.
            if (element.TryGetCurrentPattern(Automation.ValuePattern.Pattern, out object pattern))
            {
                return ((Automation.ValuePattern)pattern).Current.IsReadOnly ? TargetKind.ReadOnly : TargetKind.Editable;
            }

            // A text pattern's read-only attribute answers the same for a rich-text editor that has
            // no value pattern.
            if (element.TryGetCurrentPattern(Automation.TextPattern.Pattern, out object text)
                && ((Automation.TextPattern)text).DocumentRange.GetAttributeValue(Automation.TextPattern.IsReadOnlyAttribute) is bool readOnly)
            {
                return readOnly ? TargetKind.ReadOnly : TargetKind.Editable;
            }

            // A focused document or text element without either answer cannot take a paste.
            Automation.ControlType controlType = element.Current.ControlType;
            if (controlType == Automation.ControlType.Document || controlType == Automation.ControlType.Text)
            {
                return TargetKind.ReadOnly;
            }

            // Other control types may still accept a paste, so they are not refused.
            return TargetKind.Unknown;
        }
        catch (Exception)
        {
            // UIA can throw in arbitrary host processes (accessibility for that process disabled, a broken UIA
            // provider). Unknown lets the paste proceed as if no check had been made.
            return TargetKind.Unknown;
        }
    }
}
