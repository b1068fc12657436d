/*
 * Declares the Win32 calls and constants the app uses for global hotkeys, synthetic keystrokes,
 * topmost window placement, monitor lookup and clipboard access through global memory blocks.
 * Callers combine the flag constants with bitwise OR and pass them to the matching functions. The
 * structs copy the native field order, so they marshal without conversion. The two window-long
 * wrappers choose between the 64-bit and 32-bit exports on each call, based on the process's
 * pointer size.
 */
using System.Runtime.InteropServices;

namespace AiHotkey.Native;

/// <summary>
/// The user32 and kernel32 calls the app makes, in one place so every signature is checked once.
/// Calls whose callers read <see cref="Marshal.GetLastWin32Error"/> set the last error.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// RegisterHotKey fails with this last-error code when the combination is already taken. It is
    /// read through Marshal.GetLastWin32Error, which works because RegisterHotKey is declared with
    /// SetLastError.
    /// </summary>
    public const int ERROR_HOTKEY_ALREADY_REGISTERED = 1409;
    /// <summary>
    /// The index passed to GetWindowLongPtr and SetWindowLongPtr to read or write the extended
    /// style bits below.
    /// </summary>
    public const int GWL_EXSTYLE = -20;
    /// <summary>
    /// Extended style bits, ORed into the GWL_EXSTYLE value. Transparent lets mouse input pass
    /// through, tool window keeps the window off the taskbar, and no-activate stops a click from
    /// taking focus.
    /// </summary>
    public const int WS_EX_TRANSPARENT = 0x00000020;
    public const int WS_EX_TOOLWINDOW = 0x00000080;
    public const int WS_EX_NOACTIVATE = 0x08000000;
    public static readonly nint HWND_TOPMOST = -1;
    /// <summary>
    /// SetWindowPos flags: keep the current size, do not activate, and show the window.
    /// </summary>
    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOACTIVATE = 0x0010;
    public const uint SWP_SHOWWINDOW = 0x0040;
    /// <summary>
    /// With this flag MonitorFromPoint returns the nearest monitor when the point is off every
    /// screen, so the result is a usable monitor handle.
    /// </summary>
    public const uint MONITOR_DEFAULTTONEAREST = 2;
    /// <summary>
    /// Makes SendMessageTimeoutW return at once if the receiving thread is judged hung, instead of
    /// waiting out the timeout.
    /// </summary>
    public const uint SMTO_ABORTIFHUNG = 0x0002;

    /// <summary>
    /// The receiver does nothing with WM_NULL, so sending it with SendMessageTimeoutW only shows
    /// whether the window's thread answers.
    /// </summary>
    public const int WM_NULL = 0x0000;
    public const int WM_HOTKEY = 0x0312;
    public const int WM_RENDERFORMAT = 0x0305;
    public const int WM_DESTROYCLIPBOARD = 0x0307;
    /// <summary>
    /// Added to the RegisterHotKey modifiers so that holding the keys down does not post repeated
    /// WM_HOTKEY messages.
    /// </summary>
    public const uint MOD_NOREPEAT = 0x4000;

    /// <summary>
    /// The INPUT.type value that makes SendInput read the ki member of the union.
    /// </summary>
    public const uint INPUT_KEYBOARD = 1;
    public const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
    public const uint KEYEVENTF_KEYUP = 0x0002;
    /// <summary>
    /// The letter keys' virtual-key codes equal their uppercase ASCII codes. The left and right
    /// modifier codes let GetAsyncKeyState check each side separately.
    /// </summary>
    public const ushort VK_C = 0x43;
    public const ushort VK_V = 0x56;
    public const ushort VK_LWIN = 0x5B;
    public const ushort VK_RWIN = 0x5C;
    public const ushort VK_LSHIFT = 0xA0;
    public const ushort VK_RSHIFT = 0xA1;
    public const ushort VK_LCONTROL = 0xA2;
    public const ushort VK_RCONTROL = 0xA3;
    public const ushort VK_LMENU = 0xA4;
    public const ushort VK_RMENU = 0xA5;

    /// <summary>
    /// Clipboard text stored as NUL-terminated UTF-16 in a global memory block.
    /// </summary>
    public const uint CF_UNICODETEXT = 13;
    public const uint GMEM_MOVEABLE = 0x0002;

    /// <summary>The parent that makes a window message-only: never shown, still gets messages.</summary>
    public static readonly nint HWND_MESSAGE = -3;

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// cbSize must be set to the struct's marshalled size before GetMonitorInfo is called. rcWork
    /// is the monitor area minus the taskbar.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>One input event; the union carries the mouse member so the struct has the size SendInput checks.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint type;
        public InputUnion U;
    }

    /// <summary>
    /// All three members share offset 0. Only the member named by INPUT.type is read.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
        [FieldOffset(0)] public HARDWAREINPUT hi;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        /// <summary>
        /// Pointer-sized, so INPUT has a different size in 32-bit and 64-bit processes. That is why
        /// SendInput takes cbSize from the marshalled size.
        /// </summary>
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct HARDWAREINPUT
    {
        public uint uMsg;
        public ushort wParamL;
        public ushort wParamH;
    }

    /// <summary>
    /// Returns how many events were inserted. A count lower than cInputs means input was blocked,
    /// and the cause is in the last error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint cInputs, INPUT[] pInputs, int cbSize);

    /// <summary>
    /// The result is negative (high bit set) while the key is down at the moment of the call.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    public static extern uint MapVirtualKeyW(uint uCode, uint uMapType);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    /// <summary>
    /// Returns zero on failure or timeout. lpdwResult holds the receiver's reply only on success.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SendMessageTimeoutW(nint hWnd, uint msg, nint wParam, nint lParam, uint fuFlags, uint uTimeout, out nint lpdwResult);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromPoint(POINT pt, uint dwFlags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);

    /// <summary>GetWindowLongPtrW exists only in 64-bit user32; a 32-bit process reads the same value with GetWindowLongW.</summary>
    public static nint GetWindowLongPtr(nint hWnd, int nIndex)
        => IntPtr.Size == 8 ? GetWindowLongPtrW(hWnd, nIndex) : GetWindowLongW(hWnd, nIndex);

    /// <summary>The 64-bit and 32-bit forms, as <see cref="GetWindowLongPtr"/>.</summary>
    public static nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong)
        => IntPtr.Size == 8 ? SetWindowLongPtrW(hWnd, nIndex, dwNewLong) : SetWindowLongW(hWnd, nIndex, (int)dwNewLong);

    /// <summary>
    /// Private, so callers go through GetWindowLongPtr and SetWindowLongPtr. Calling the Ptr export
    /// directly from a 32-bit process would fail to bind.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint GetWindowLongPtrW(nint hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLongW(nint hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowLongPtrW(nint hWnd, int nIndex, nint dwNewLong);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLongW(nint hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyIcon(nint hIcon);

    /// <summary>
    /// Only one window can have the clipboard open at a time; GetOpenClipboardWindow tells which.
    /// Every successful open must be paired with CloseClipboard.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool OpenClipboard(nint hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EmptyClipboard();

    /// <summary>
    /// The returned handle belongs to the clipboard. It stays readable only while the clipboard is
    /// open and must not be freed.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint GetClipboardData(uint uFormat);

    /// <summary>
    /// On success the system takes ownership of hMem. On failure the caller still owns the block
    /// and must free it.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetClipboardData(uint uFormat, nint hMem);

    /// <summary>
    /// Pass 0 to get the first format. Each call returns the format after the one given, and 0 at
    /// the end.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint EnumClipboardFormats(uint format);

    /// <summary>
    /// The number changes every time the clipboard contents change, so comparing two reads shows
    /// whether anything replaced them.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll")]
    public static extern nint GetOpenClipboardWindow();

    /// <summary>
    /// Returns the same format id for the same name in every process.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint RegisterClipboardFormatW(string lpszFormat);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint GlobalLock(nint hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GlobalUnlock(nint hMem);

    /// <summary>
    /// The block can be larger than the size requested from GlobalAlloc.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nuint GlobalSize(nint hMem);

    /// <summary>
    /// Returns null on success and the handle itself on failure.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint GlobalFree(nint hMem);
}
