using System.Windows.Interop;
using AiHotkey.Native;

namespace AiHotkey.Services;

/// <summary>
/// The replacement text offered on the clipboard with delayed rendering: Windows asks this window
/// for the text (WM_RENDERFORMAT) the moment a program reads it. That request is how a paste is
/// confirmed, and since the reader holds the clipboard open while it asks, the reader is known:
/// the text is rendered only for the target, so a clipboard manager reading first gets nothing.
/// </summary>
public sealed class DelayedClipboardText : IDisposable
{
    private readonly HwndSource _window;
    private string? _text;
    private uint _targetPid;
    private bool _acceptWindowless;
    private TaskCompletionSource _read = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public DelayedClipboardText()
    {
        _window = new HwndSource(new HwndSourceParameters("AIHotkey.PasteOffer")
        {
            ParentWindow = NativeMethods.HWND_MESSAGE,
            WindowStyle = 0,
        });
        _window.AddHook(WndProc);
    }

    /// <summary>True once an accepted reader took the text.</summary>
    public bool WasRead { get; private set; }

    /// <summary>Reads refused since the last offer, from programs other than the target.</summary>
    public int RefusedReads { get; private set; }

    /// <summary>Whether the offer still owns the clipboard; lost when another program takes it.</summary>
    public bool IsOwner { get; private set; }

    /// <summary>
    /// Takes the clipboard and offers <paramref name="text"/> as Unicode text, rendered only for a
    /// reader in <paramref name="targetPid"/> (0: any reader), and for a reader without a window only
    /// when <paramref name="acceptWindowless"/>. False when the clipboard stayed busy.
    /// </summary>
    public async Task<bool> OfferAsync(string text, uint targetPid, bool acceptWindowless)
    {
        if (!await ClipboardService.OpenAsync(_window.Handle))
        {
            return false;
        }
        try
        {
            // Emptying sends our own WM_DESTROYCLIPBOARD when we held it, so the flags are set after.
            NativeMethods.EmptyClipboard();
            _text = text;
            _targetPid = targetPid;
            _acceptWindowless = acceptWindowless;
            WasRead = false;
            RefusedReads = 0;
            _read = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // A null handle asks for delayed rendering; the call then returns null even when it
            // succeeds, and emptying under our window has already made us the owner.
            NativeMethods.SetClipboardData(NativeMethods.CF_UNICODETEXT, 0);
            IsOwner = true;
            return true;
        }
        finally
        {
            NativeMethods.CloseClipboard();
        }
    }

    /// <summary>True when the text is read within <paramref name="timeoutMs"/>.</summary>
    public async Task<bool> WaitForReadAsync(int timeoutMs)
    {
        await Task.WhenAny(_read.Task, Task.Delay(timeoutMs));
        return WasRead;
    }

    /// <summary>
    /// Ends the offer. Text a reader already took stays on the clipboard; an unread offer is taken
    /// off it, so no later reader meets a placeholder that renders nothing.
    /// </summary>
    public void Withdraw()
    {
        if (IsOwner && !WasRead && NativeMethods.OpenClipboard(_window.Handle))
        {
            NativeMethods.EmptyClipboard();
            NativeMethods.CloseClipboard();
        }
        _text = null;
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_DESTROYCLIPBOARD)
        {
            IsOwner = false;
        }
        else if (msg == NativeMethods.WM_RENDERFORMAT && (uint)wParam == NativeMethods.CF_UNICODETEXT && _text is not null)
        {
            handled = true;
            // The reader has the clipboard open while it waits for this render.
            nint reader = NativeMethods.GetOpenClipboardWindow();
            NativeMethods.GetWindowThreadProcessId(reader, out uint pid);
            bool accepted = reader == 0 ? _acceptWindowless : _targetPid == 0 || pid == _targetPid;
            if (!accepted)
            {
                RefusedReads++;
                return 0;
            }
            ClipboardService.PutText(_text);
            WasRead = true;
            _read.TrySetResult();
        }
        return 0;
    }

    public void Dispose()
    {
        Withdraw();
        _window.RemoveHook(WndProc);
        _window.Dispose();
    }
}
