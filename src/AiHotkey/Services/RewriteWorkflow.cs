using System.Diagnostics;
using AiHotkey.Core.Licensing;
using AiHotkey.Core.Logging;
using AiHotkey.Core.Providers;
using AiHotkey.Core.Rewriting;
using AiHotkey.Core.Settings;
using AiHotkey.Native;
using AiHotkey.UI;

namespace AiHotkey.Services;

/// <summary>
/// The whole product in one method: snapshot clipboard -> copy selection ->
/// restore clipboard -> AI call -> deliver the result. Re-entrancy is blocked:
/// while a rewrite is in flight every hotkey press is ignored, because
/// interleaving two copy/rewrite/paste sequences would race on the clipboard.
/// </summary>
public sealed class RewriteWorkflow
{
    private readonly SettingsService _settings;
    private readonly RewriteService _rewrite;
    private readonly ClipboardService _clipboard;
    private readonly SelectionCaptureService _selection;
    private readonly KeyboardInput _keyboard;
    private readonly NotificationService _notify;
    private readonly LicenseManager _license;
    private readonly ILog _log;
    /// <summary>
    /// Created lazily on first show and reused by later rewrites.
    /// </summary>
    private ProcessingIndicator? _indicator;
    /// <summary>
    /// Last day each reminder was shown, so every reminder appears at most once per calendar day.
    /// </summary>
    private DateOnly _lastGraceReminder;
    private DateOnly _lastTrialReminder;
    // Created per press and disposed in the finally; Cancel() cancels it.
    private CancellationTokenSource? _cts;
    // Whether the in-flight rewrite is the Primary: the "Still rewriting"
    // indicator text is used only then.
    private bool _runningPrimary = true;

    // The hotkey that is running. "Still waiting on Flex" only ever describes THIS one.
    private bool _runningFlex;
    private string _runningName = "";

    public RewriteWorkflow(
        SettingsService settings,
        RewriteService rewrite,
        ClipboardService clipboard,
        SelectionCaptureService selection,
        KeyboardInput keyboard,
        NotificationService notify,
        LicenseManager license,
        ILog log)
    {
        _license = license;
        _settings = settings;
        _rewrite = rewrite;
        _clipboard = clipboard;
        _selection = selection;
        _keyboard = keyboard;
        _notify = notify;
        _log = log;
    }

    public bool IsBusy { get; private set; }

    /// <summary>Ask the host to open settings.</summary>
    public event EventHandler? SettingsNeeded;
    /// <summary>Ask the host to open the License window (from the disabled notice).</summary>
    public event EventHandler? LicenseNeeded;

    /// <summary>Abort the rewrite in flight, if any.</summary>
    public void Cancel() => _cts?.Cancel();

    /// <summary>
    /// async void: exceptions must not escape, so everything after the busy check sits in a try
    /// with a catch-all and a finally.
    /// </summary>
    public async void OnHotkeyPressed(string actionId)
    {
        if (IsBusy)
        {
            _log.Debug("Hotkey pressed while a rewrite is running; ignored.");
            _notify.Pulse();
            // The Flex text takes priority over the Primary text when both apply.
            _indicator?.SetText(_runningFlex ? "Still waiting (Flex)…" : _runningPrimary ? "Still rewriting…" : "Still working…");
            // The toast names the Flex hotkey actually running and how to cancel it.
            // Once per rewrite.
            if (_runningFlex && !_flexNoticeShown)
            {
                _flexNoticeShown = true;
                _notify.Notify(
                    "AI Hotkey is waiting on Flex",
                    $"'{_runningName}' uses the provider's Flex tier, which can take a few minutes. "
                    + "Other hotkeys run when it finishes. To stop it, right-click the tray icon and choose "
                    + "'Cancel current rewrite'. Your text won't change.",
                    NotificationKind.Info);
            }
            return;
        }
        // Set synchronously before the first await, so a second press on the same thread always
        // sees IsBusy.
        IsBusy = true;
        _cts = new CancellationTokenSource();
        try
        {
            var settings = _settings.Current;
            var action = settings.Actions.FirstOrDefault(a => a.Id == actionId);
            if (action is null)
            {
                _log.Warn("A hotkey was pressed for an action that no longer exists; ignored.");
                return;
            }
            // Passes the token rather than reading _cts later, because the finally clears _cts.
            await RunAsync(settings, action, _cts.Token);
        }
        catch (Exception e)
        {
            _log.Error("Unexpected error in the rewrite workflow.", e);
            _notify.Notify("AI Hotkey", "Something went wrong. Your text was not changed. Details are in the log.", NotificationKind.Error);
        }
        finally
        {
            HideIndicator();
            // Leaves Error or another state set during the run in place; only an unfinished
            // Processing goes back to Ready.
            if (_notify.State == TrayState.Processing)
                _notify.SetState(TrayState.Ready);
            // Dispose and null come after RunAsync has returned, so Cancel() afterwards does
            // nothing.
            _cts.Dispose();
            _cts = null;
            _runningFlex = false;
            IsBusy = false;
        }
    }

    private async Task RunAsync(AppSettings settings, HotkeyAction action, CancellationToken ct)
    {
        var total = Stopwatch.StartNew();
        var isPrimary = action.Id == settings.Primary.Id;
        _runningPrimary = isPrimary;
        var request = EffectiveRequest.For(settings, action);
        _runningFlex = request.ServiceTier == ServiceTier.Flex;
        _runningName = action.Name;
        // Reset per rewrite so each Flex rewrite can show its waiting toast once.
        _flexNoticeShown = false;

        // Re-read the license each press so a session left open past midnight
        // sees the day rollover.
        var license = _license.Evaluate();
        _notify.SetLicenseInfo(license);
        var editions = EditionOutcome(settings);

        if (!license.CanRewrite)
        {
            _notify.Notify("AI Hotkey trial has ended",
                editions.Length == 0
                    ? $"Buy a license ({Product.Price}) or enter your license key in Settings to keep rewriting."
                    : "Buy a license or enter your key in Settings." + editions,
                NotificationKind.Warning);
            LicenseNeeded?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Local date, so the once-a-day reminder rolls over at local midnight.
        var today = DateOnly.FromDateTime(DateTime.Now);
        if (license.Status == LicenseStatus.Grace && _lastGraceReminder != today)
        {
            _lastGraceReminder = today;
            _notify.Notify("AI Hotkey trial has ended",
                editions.Length == 0
                    ? $"Rewriting stops in {license.DaysRemaining} day{(license.DaysRemaining == 1 ? "" : "s")}. Buy a license ({Product.Price}) to keep using it."
                    : $"Rewriting stops in {license.DaysRemaining} day{(license.DaysRemaining == 1 ? "" : "s")}." + editions,
                NotificationKind.Warning);
        }
        else if (license.Status == LicenseStatus.Trial
                 && license.DaysRemaining <= 3
                 && _lastTrialReminder != today)
        {
            _lastTrialReminder = today;
            _notify.Notify("AI Hotkey trial ends soon",
                $"{license.DaysRemaining} day{(license.DaysRemaining == 1 ? "" : "s")} left.{editions} Settings > License has the details.",
                NotificationKind.Info);
        }

        // Standard keeps its primary and drops every other hotkey. Checked
        // before any setup prompt: presses of a hotkey the license doesn't
        // cover do nothing until a Pro license.
        var position = settings.Actions.IndexOf(action);
        if (!HotkeyAccess.IsAllowed(position, license))
        {
            _notify.Notify($"'{action.Name}' is a Pro hotkey",
                "It's paused and saved. Upgrade to Pro, or enter a Pro license key in Settings, to use it again.",
                NotificationKind.Warning);
            return;
        }

        // One place to say whether this hotkey is set up to rewrite.
        var check = _rewrite.CheckConfiguration(request);
        if (!check.IsReady)
        {
            _notify.Notify(isPrimary ? "AI Hotkey needs setup" : $"'{action.Name}' needs setup", check.Problem!, NotificationKind.Warning);
            SettingsNeeded?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Capture the target window BEFORE touching the clipboard or sending keys.
        var target = NativeMethods.GetForegroundWindow();
        if (target == IntPtr.Zero)
        {
            _notify.Notify("AI Hotkey", "No active window to rewrite in.", NotificationKind.Warning);
            return;
        }

        var title = (isPrimary ? "Rewriting…" : $"{action.Name}…") + (_runningFlex ? " (Flex)" : "");
        _notify.SetProcessingText(title);
        _notify.SetState(TrayState.Processing);
        if (settings.ShowProcessingIndicator)
            ShowIndicator(!isPrimary && license.AddsTrialMarker ? $"PRO · {title}" : title);

        // If this hotkey uses Alt-menu activation and the user already holds Alt,
        // the stand-alone Alt release can be swallowed by Alt-menu mode and leave
        // the active app waiting for the next Alt. Neutralize that release before
        // the Ctrl+A/Ctrl+C sequence.
        _keyboard.MaskMenuActivation();
        // The user's own modifier keys may still be physically held, which would
        // skew the Ctrl+A/Ctrl+C sequence. Let go first.
        await _keyboard.WaitForModifiersReleasedAsync(timeoutMs: 1000, ct);

        // Queried while the selection is still live; classes the target as editable / not.
        var inspection = action.ReplacementMode is ReplacementMode.ShowResult or ReplacementMode.Automatic
            ? TargetInspector.InspectAsync(_log)
            : Task.FromResult(TargetKind.Unknown);

        // 1. Remember the user's clipboard (failures are non-fatal).
        var snapshot = await TrySnapshotAsync(settings);

        // 2. Select all + copy, then wait until the clipboard carries the selection.
        
        var capture = await _selection.CaptureSelectionAsync(settings.CopyTimeoutMs, ct);
        
        // 3. Put the original content back immediately.
        if (snapshot is not null)
            await _clipboard.RestoreAsync(snapshot);

        if (!capture.Success)
        {
            // Set back to Ready before the warning, since the finally resets only Processing and
            // this path never reached Error.
            _notify.SetState(TrayState.Ready);
            _notify.Notify("AI Hotkey",
                capture.Outcome == CaptureOutcome.NoText
                    ? "The selection doesn't contain text."
                    : "No text is selected. Highlight some text, then press the shortcut.",
                NotificationKind.Warning);
            return;
        }

        var text = capture.Text;
        // Checked after capture, so an over-long selection is refused without a model call.
        if (text.Length > settings.MaxSelectionChars)
        {
            _notify.SetState(TrayState.Ready);
            _notify.Notify("AI Hotkey", $"The selection is {text.Length:N0} characters. The limit is {settings.MaxSelectionChars:N0} (change it in Settings > Advanced).", NotificationKind.Warning);
            return;
        }
        _log.Debug($"Captured selection: {text.Length} chars in {total.ElapsedMilliseconds} ms.");

        // 4. Ask the model.
        string result;
        try
        {
            
            result = await _rewrite.RewriteAsync(text, request, ct);
        }
        catch (AiProviderException e) when (e.Kind == AiErrorKind.Cancelled)
        {
            // The user's own doing; the clipboard was already put back.
            _log.Info($"Rewrite cancelled by the user ({action.Name}).");
            return;
        }
        catch (AiProviderException e)
        {
            _log.Error($"Rewrite failed ({action.Name}, {e.Kind}).", e);
            _notify.Notify(isPrimary ? "Rewrite failed. Your text was not changed." : $"'{action.Name}' failed. Your text was not changed.", e.Message, NotificationKind.Error);
            // Only key problems go anywhere near Settings - a bad day of
            // service would otherwise bounce every hotkey press to the viewer.
            if (e.Kind is AiErrorKind.Configuration or AiErrorKind.Authentication)
                SettingsNeeded?.Invoke(this, EventArgs.Empty);
            return;
        }

        // The marker is applied after the model call and before delivery, so every delivery mode
        // carries it.
        if (license.AddsTrialMarker)
            result = TrialMarker.Apply(result, isPrimary ? Product.TrialMarker : Product.ProTrialMarker);

        // 5. Deliver: replace in-place, copy to clipboard, preview, or a
        //     "Result" window when the target is not editable.
        await DeliverAsync(result, text, target, snapshot, settings, action, await inspection, ct);
        _log.Info($"Rewrite completed in {total.ElapsedMilliseconds} ms ({action.Name}, {action.ReplacementMode}).");
    }

    private async Task DeliverAsync(string result, string original, nint target, ClipboardSnapshot? snapshot, AppSettings settings, HotkeyAction action, TargetKind targetKind, CancellationToken ct)
    {
        switch (action.ReplacementMode)
        {
            case ReplacementMode.Preview:
                HideIndicator();
                _notify.SetState(TrayState.Ready);
                var preview = new PreviewWindow(original, result);
                // Modal: the code after it waits until the preview closes; any other choice drops
                // the result.
                preview.ShowDialog();
                switch (preview.Choice)
                {
                    case PreviewChoice.Replace:
                        await ReplaceInTargetAsync(preview.ResultText, target, snapshot, settings, ct, reactivate: true, title: action.Name);
                        break;
                    case PreviewChoice.Copy:
                        await _clipboard.SetTextAsync(preview.ResultText);
                        break;
                }
                break;

            case ReplacementMode.ClipboardOnly:
                await _clipboard.SetTextAsync(result);
                _notify.SetState(TrayState.Ready);
                _notify.Notify("AI Hotkey", "Rewritten text copied to the clipboard.", NotificationKind.Info);
                break;

            case ReplacementMode.ShowResult:
            // Automatic falls back to the result window unless the inspection said Editable;
            // Unknown counts as not editable.
            case ReplacementMode.Automatic when targetKind != TargetKind.Editable:
                // Either the hotkey asks for the result window, or "Replace in
                // selection" was asked of a non-editable target. Show the result
                // in a floating window; its Replace button is offered only when
                // the target is editable.
                HideIndicator();
                _notify.SetState(TrayState.Ready);
                Func<string, Task>? windowReplace = targetKind == TargetKind.Editable
                    ? edited => ReplaceFromResultWindowAsync(edited, target, action.Name)
                    : null;
                ResultWindow.ShowResult(action.Name, result, null, windowReplace);
                break;

            default:
                await ReplaceInTargetAsync(result, target, snapshot, settings, ct, reactivate: false, title: action.Name);
                break;
        }
    }

    /// <summary>The result window's Replace button: put the edited text into the
    /// last rewritten selection. The target may have closed or switched while
    /// the box was open, so that is checked before anything is sent.</summary>
    private async Task ReplaceFromResultWindowAsync(string text, nint target, string title)
    {
        // Runs outside OnHotkeyPressed, so it takes the busy flag itself to avoid racing a hotkey
        // rewrite on the clipboard.
        if (IsBusy)
        {
            _notify.Pulse();
            return;
        }
        IsBusy = true;
        try
        {
            var settings = _settings.Current;
            var snapshot = await TrySnapshotAsync(settings);
            // No token: the replace cannot be cancelled from the tray.
            await ReplaceInTargetAsync(text, target, snapshot, settings, CancellationToken.None, reactivate: true, title: title);
        }
        catch (Exception e)
        {
            _log.Error("Replace from the result window failed.", e);
            _notify.Notify("AI Hotkey", "The result could not be pasted. Your text was not changed.", NotificationKind.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ReplaceInTargetAsync(string result, nint target, ClipboardSnapshot? snapshot, AppSettings settings, CancellationToken ct, bool reactivate, string title)
    {
        // The target may have closed since the capture was stored.
        if (reactivate && NativeMethods.IsWindow(target))
        {
            NativeMethods.SetForegroundWindow(target);
            // Gives the window time to come to the foreground before it is checked.
            await Task.Delay(150, ct);
        }
        // Checked even without reactivating: a mismatch sends the result to the clipboard instead
        // of pasting it.
        if (NativeMethods.GetForegroundWindow() != target)
        {
            // The user moved to another window while the model was thinking -
            // pasting now would land in the wrong place. Leave the result on
            // the clipboard instead and say why.
            await _clipboard.SetTextAsync(result);
            _notify.SetState(TrayState.Ready);
            _notify.Notify("AI Hotkey", "You switched windows while the rewrite was running, so it wasn't pasted. The result is on your clipboard.", NotificationKind.Warning);
            return;
        }
        // With RestoreClipboard off the pasted text stays on the clipboard.
        var snapshotToRestore = settings.RestoreClipboard ? snapshot : null;
        var outcome = await _selection.PasteReplacementAsync(result, target, snapshotToRestore, settings.RestoreClipboardDelayMs, ct);
        switch (outcome)
        {
            case PasteOutcome.Pasted:
                _notify.SetState(TrayState.Ready);
                break;
            case PasteOutcome.NotConfirmed:
                _notify.SetState(TrayState.Ready);
                HideIndicator();
                ResultWindow.ShowResult(title, result, "This window didn't accept the paste. The result is also on your clipboard (Ctrl+V).", replace: null);
                break;
            default:
                // The Error notification also sets the tray to Error, which its own timer clears.
                _notify.Notify("AI Hotkey", "The clipboard was busy, so the result could not be pasted. Your text was not changed.", NotificationKind.Error);
                break;
        }
        _log.Debug($"Paste outcome: {outcome}.");
    }

    private async Task<ClipboardSnapshot?> TrySnapshotAsync(AppSettings settings)
    {
        try
        {
            return await _clipboard.CaptureAsync();
        }
        catch (Exception e)
        {
            _log.Warn($"Could not snapshot the clipboard; it will not be restored. {e.Message}");
            return null;
        }
    }

    private bool _flexNoticeShown;

    private static string EditionOutcome(AppSettings settings)
    {
        // Empty with a single hotkey, so callers use the shorter message that includes the price.
        return settings.Actions.Count > 1
            ? $" Standard keeps '{settings.Primary.Name}'. Pro keeps all {settings.Actions.Count} hotkeys."
            : "";
    }

    private void ShowIndicator(string text)
    {
        try
        {
            _indicator ??= new ProcessingIndicator();
            _indicator.ShowNearCursor(text);
        }
        catch (Exception e)
        {
            _log.Warn($"Processing indicator failed: {e.Message}");
        }
    }

    private void HideIndicator()
    {
        // The indicator is created lazily, so it may still be null here.
        if (_indicator is { IsVisible: true })
            _indicator.Hide();
    }
}
