using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using AiHotkey.Core.Logging;
using AiHotkey.Native;

namespace AiHotkey.Services;

public sealed class SelectionCaptureService
{
    private const int PollIntervalMs = 10;
    private const int SettleMs = 40;
    private const int PasteSettleMs = 30;
    private const int PasteConfirmMs = 1200;

    private readonly ClipboardService _clipboard;
    private readonly DelayedClipboardText _offer;
    private readonly KeyboardInput _keyboard;
    private readonly ILog _log;

    public SelectionCaptureService(ClipboardService clipboard, DelayedClipboardText offer, KeyboardInput keyboard, ILog log)
    {
        _clipboard = clipboard;
        _offer = offer;
        _keyboard = keyboard;
        _log = log;
    }

    /// <summary>
    /// Press the copy shortcut and wait for the clipboard to change, trying a second time if the first
    /// attempt produced nothing.
    /// </summary>
    public async Task<CaptureResult> CaptureSelectionAsync(int timeoutMs, CancellationToken cancellationToken)
    {
        // The first attempt gets half the budget, capped at 500 ms; e.g. 3000 ms gives 500 then
        // 2500, and 600 gives 300 then 400 because the retry never waits less than 400 ms.
        int firstWait = Math.Min(timeoutMs / 2, 500);
        bool copied = await CopyAndWaitAsync(firstWait, cancellationToken);
        if (!copied)
        {
            copied = await CopyAndWaitAsync(Math.Max(timeoutMs - firstWait, 400), cancellationToken);
        }

        if (!copied)
        {
            _log.Debug(
                $"Copy: clipboard did not change within {timeoutMs} ms (two attempts).");
            return new CaptureResult(CaptureOutcome.NothingCopied, null);
        }

        // The sequence number changes when the source opens the clipboard, which can be before its
        // text is fully written; the pause lets it finish.
        await Task.Delay(SettleMs, cancellationToken);

        var text = await _clipboard.GetTextAsync();
        // Whitespace-only text counts as no text, so a blank selection is never sent for
        // rewriting.
        return string.IsNullOrWhiteSpace(text) ? new CaptureResult(CaptureOutcome.NoText, null) : new CaptureResult(CaptureOutcome.Captured, text);
    }

    private async Task<bool> CopyAndWaitAsync(int waitMs, CancellationToken cancellationToken)
    {
        await _clipboard.WaitUntilFreeAsync(500);
        // The sequence is read before the copy is sent so any change afterwards can be attributed
        // to this copy; reading it after would race a fast source.
        uint before = ClipboardService.SequenceNumber;
        long started = Environment.TickCount64;
        _keyboard.SendCopy();
        while (ClipboardService.SequenceNumber == before)
        {
            // Time is checked before each delay, so the wait can overrun waitMs by up to one poll
            // interval.
            if (Environment.TickCount64 - started > waitMs)
            {
                return false;
            }
            await Task.Delay(PollIntervalMs, cancellationToken);
        }

        _log.Debug($"Copy: clipboard changed after {Environment.TickCount64 - started} ms.");
        return true;
    }

    /// <summary>
    /// Offer the replacement text with delayed rendering and press the paste shortcut, retrying once if the
    /// target ignored it. Afterwards the previous clipboard contents are restored when requested and still ours.
    /// </summary>
    public async Task<PasteOutcome> PasteReplacementAsync(string text, nint targetWindow, ClipboardSnapshot? restore, int restoreDelayMs, CancellationToken cancellationToken)
    {
        // Held modifiers would turn the paste shortcut into a different chord.
        await _keyboard.WaitForModifiersReleasedAsync(1500, cancellationToken);

        // UWP windows live in ApplicationFrameHost, which is not the process that reads the clipboard.
        uint targetPid = ReaderProcessFor(targetWindow);

        bool read = false;
        // At most two paste attempts; the loop ends as soon as the target reads the offer.
        for (int attempt = 1; attempt <= 2 && !read; attempt++)
        {
            if (attempt == 2)
            {
                // A retry is only worth it if the target still answers messages and still has the
                // foreground, otherwise the paste would land in another window.
                if (!IsResponsive(targetWindow) || NativeMethods.GetForegroundWindow() != targetWindow)
                {
                    break;
                }
                _log.Debug("Paste was not read by the target; retrying once.");
            }

            // The retry accepts windowless readers, which the first attempt does not.
            if (!await OfferUnreadAsync(text, targetPid, acceptWindowless: attempt == 2))
            {
                return PasteOutcome.ClipboardUnavailable;
            }

            _keyboard.SendPaste();
            read = await _offer.WaitForReadAsync(PasteConfirmMs);
            if (_offer.RefusedReads > 0)
            {
                _log.Debug($"Refused {_offer.RefusedReads} clipboard read(s) by other programs during the paste.");
            }
        }

        if (!read)
        {
            // Leave the rewritten text on the clipboard so it can still be pasted by hand.
            _offer.Withdraw();
            await _clipboard.SetTextAsync(text, false);
            _log.Warn("The target window never read the rewritten text; it was left on the clipboard.");
            return PasteOutcome.NotConfirmed;
        }

        _log.Debug("Paste confirmed: target read the rewritten text.");
        // Restoring too soon could swap the clipboard back while the target is still reading the
        // pasted text.
        await Task.Delay(restoreDelayMs);

        if (restore is null)
        {
            _offer.Withdraw();
            return PasteOutcome.Pasted;
        }

        // If another program put new data on the clipboard after the paste, restoring would wipe
        // it, so the user's newer copy wins.
        if (!_offer.IsOwner)
        {
            _log.Debug("Clipboard changed after paste; not restoring previous contents.");
            return PasteOutcome.Pasted;
        }

        _offer.Withdraw();
        if (!await _clipboard.RestoreAsync(restore))
        {
            _log.Warn("Previous clipboard contents could not be restored.");
        }
        return PasteOutcome.Pasted;
    }

    /// <summary>
    /// Place the delayed offer on the clipboard, offering again if another program reads or replaces it
    /// before the paste.
    /// </summary>
    private async Task<bool> OfferUnreadAsync(string text, uint targetPid, bool acceptWindowless)
    {
        // Up to three placements.
        for (int tries = 0; tries < 3; tries++)
        {
            if (!await _offer.OfferAsync(text, targetPid, acceptWindowless))
            {
                return false;
            }

            await Task.Delay(PasteSettleMs);
            await _clipboard.WaitUntilFreeAsync(1000);
            // A read before the paste means another program consumed the offer, so the target's
            // read could not be told apart from it.
            if (!_offer.WasRead && _offer.IsOwner)
            {
                return true;
            }
            _log.Debug("Another program read or replaced the clipboard before the paste; offering again.");
        }
        return _offer.IsOwner;
    }

    private static uint ReaderProcessFor(nint hwnd)
    {
        NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
        try
        {
            using var process = Process.GetProcessById((int)pid);
            // Zero stands for "any reader"; it is also returned when the process cannot be opened,
            // for instance because it has already exited.
            return process.ProcessName.Equals("ApplicationFrameHost", StringComparison.OrdinalIgnoreCase) ? 0 : pid;
        }
        catch
        {
            return 0;
        }
    }

    private static bool IsResponsive(nint hwnd) =>
        NativeMethods.SendMessageTimeoutW(hwnd, NativeMethods.WM_NULL, nint.Zero, nint.Zero, NativeMethods.SMTO_ABORTIFHUNG, 500, out _) != nint.Zero;
}
