using System.Runtime.InteropServices;
using System.Windows.Interop;
using AiHotkey.Native;

namespace AiHotkey.Services;

/// <summary>
/// The Win32 clipboard, opened from a message-only window of our own (without an owner window,
/// SetClipboardData fails after EmptyClipboard). Another program can hold the clipboard open for a
/// moment, so opening it is retried briefly before a call gives up.
/// </summary>
public sealed class ClipboardService : IDisposable
{
    private const int OpenAttempts = 10;
    private const int OpenRetryMs = 20;

    /// <summary>
    /// GDI and metafile handles, the display formats and the private GDI range are handles rather
    /// than memory and cannot be copied as bytes; Windows synthesizes CF_BITMAP from CF_DIB.
    /// </summary>
    private static readonly uint[] HandleFormats = [2, 3, 9, 14, 0x80, 0x82, 0x83, 0x8E];

    private readonly HwndSource _window = new(new HwndSourceParameters("AIHotkey.Clipboard")
    {
        ParentWindow = NativeMethods.HWND_MESSAGE,
        WindowStyle = 0,
    });

    /// <summary>Changes whenever any program changes the clipboard.</summary>
    public static uint SequenceNumber => NativeMethods.GetClipboardSequenceNumber();

    /// <summary>Copies every memory format on the clipboard; throws when the clipboard stays busy.</summary>
    public async Task<ClipboardSnapshot> CaptureAsync()
    {
        if (!await OpenAsync(_window.Handle))
        {
            throw new InvalidOperationException("The clipboard is in use by another program.");
        }
        try
        {
            var formats = new List<(uint, byte[])>();
            for (uint format = NativeMethods.EnumClipboardFormats(0); format != 0; format = NativeMethods.EnumClipboardFormats(format))
            {
                if (HandleFormats.Contains(format) || format is >= 0x300 and <= 0x3FF)
                {
                    continue;
                }
                if (ReadBytes(NativeMethods.GetClipboardData(format)) is { } data)
                {
                    formats.Add((format, data));
                }
            }
            return new ClipboardSnapshot(formats);
        }
        finally
        {
            NativeMethods.CloseClipboard();
        }
    }

    /// <summary>Puts a snapshot back in place of whatever is on the clipboard; false when the clipboard stayed busy.</summary>
    public async Task<bool> RestoreAsync(ClipboardSnapshot snapshot)
    {
        if (!await OpenAsync(_window.Handle))
        {
            return false;
        }
        try
        {
            NativeMethods.EmptyClipboard();
            foreach (var (format, data) in snapshot.Formats)
            {
                Put(format, data);
            }
            return true;
        }
        finally
        {
            NativeMethods.CloseClipboard();
        }
    }

    /// <summary>The clipboard's Unicode text, or null when it holds none or stays busy.</summary>
    public async Task<string?> GetTextAsync()
    {
        if (!await OpenAsync(_window.Handle))
        {
            return null;
        }
        try
        {
            // The memory block can be longer than the text, which ends at the first NUL.
            return ReadBytes(NativeMethods.GetClipboardData(NativeMethods.CF_UNICODETEXT)) is { } data
                ? System.Text.Encoding.Unicode.GetString(data).Split('\0')[0]
                : null;
        }
        finally
        {
            NativeMethods.CloseClipboard();
        }
    }

    /// <summary>
    /// Replaces the clipboard with <paramref name="text"/>. With <paramref name="includeInHistory"/>
    /// false the text is kept out of Windows' clipboard history and cloud clipboard, as the paste
    /// offer it stands in for was; false when the clipboard stayed busy.
    /// </summary>
    public async Task<bool> SetTextAsync(string text, bool includeInHistory = true)
    {
        if (!await OpenAsync(_window.Handle))
        {
            return false;
        }
        try
        {
            NativeMethods.EmptyClipboard();
            PutText(text);
            if (!includeInHistory)
            {
                Put(NativeMethods.RegisterClipboardFormatW("CanIncludeInClipboardHistory"), new byte[4]);
                Put(NativeMethods.RegisterClipboardFormatW("CanUploadToCloudClipboard"), new byte[4]);
            }
            return true;
        }
        finally
        {
            NativeMethods.CloseClipboard();
        }
    }

    /// <summary>Waits up to <paramref name="timeoutMs"/> while another window holds the clipboard open.</summary>
    public async Task WaitUntilFreeAsync(int timeoutMs)
    {
        long deadline = Environment.TickCount64 + timeoutMs;
        while (NativeMethods.GetOpenClipboardWindow() != 0 && Environment.TickCount64 < deadline)
        {
            await Task.Delay(10);
        }
    }

    /// <summary>Sets <paramref name="text"/> as NUL-terminated Unicode text.</summary>
    internal static void PutText(string text) => Put(NativeMethods.CF_UNICODETEXT, System.Text.Encoding.Unicode.GetBytes(text + "\0"));

    /// <summary>Allocates movable global memory holding <paramref name="data"/>; the clipboard owns it once set.</summary>
    internal static void Put(uint format, byte[] data)
    {
        nint memory = NativeMethods.GlobalAlloc(NativeMethods.GMEM_MOVEABLE, (nuint)Math.Max(1, data.Length));
        nint pointer = memory == 0 ? 0 : NativeMethods.GlobalLock(memory);
        if (pointer == 0)
        {
            if (memory != 0) NativeMethods.GlobalFree(memory);
            return;
        }
        Marshal.Copy(data, 0, pointer, data.Length);
        NativeMethods.GlobalUnlock(memory);
        if (NativeMethods.SetClipboardData(format, memory) == 0)
        {
            NativeMethods.GlobalFree(memory);
        }
    }

    private static byte[]? ReadBytes(nint handle)
    {
        nint pointer = handle == 0 ? 0 : NativeMethods.GlobalLock(handle);
        if (pointer == 0)
        {
            return null;
        }
        try
        {
            var data = new byte[(int)NativeMethods.GlobalSize(handle)];
            Marshal.Copy(pointer, data, 0, data.Length);
            return data;
        }
        finally
        {
            NativeMethods.GlobalUnlock(handle);
        }
    }

    /// <summary>Opens the clipboard for <paramref name="owner"/>, retrying while another program holds it; false when it stays busy.</summary>
    internal static async Task<bool> OpenAsync(nint owner)
    {
        for (int attempt = 1; attempt <= OpenAttempts; attempt++)
        {
            if (NativeMethods.OpenClipboard(owner))
            {
                return true;
            }
            await Task.Delay(OpenRetryMs);
        }
        return false;
    }

    public void Dispose() => _window.Dispose();
}
