using System.Runtime.InteropServices;
using AiHotkey.Core.Logging;
using AiHotkey.Native;

namespace AiHotkey.Services;

/// <summary>
/// Sends the Ctrl+C / Ctrl+V chords and copes with the modifiers of the hotkey that
/// triggered them still being physically down.
/// </summary>
public sealed class KeyboardInput
{
    // An unassigned virtual key, pressed and released to break up a lone Alt or Win release.
    private const ushort UnassignedVk = 0xE8;

    // Marks our own events.
    private static readonly nint ExtraInfo = 0x41484B59;
    /// <summary>
    /// Left and right keys are listed separately, so a synthetic release targets the exact key that
    /// is held.
    /// </summary>
    private static readonly ushort[] Modifiers =
    {
        NativeMethods.VK_LSHIFT,
        NativeMethods.VK_RSHIFT,
        NativeMethods.VK_LCONTROL,
        NativeMethods.VK_RCONTROL,
        NativeMethods.VK_LMENU,
        NativeMethods.VK_RMENU,
        NativeMethods.VK_LWIN,
        NativeMethods.VK_RWIN,
    };

    private readonly ILog _log;

    public KeyboardInput(ILog log) => _log = log;

    /// <summary>
    /// The high bit of GetAsyncKeyState is set while the key is physically down.
    /// </summary>
    public static bool IsDown(int vk) => (NativeMethods.GetAsyncKeyState(vk) & 0x8000) != 0;

    public static bool AnyModifierDown() => Modifiers.Any(vk => IsDown(vk));

    /// <summary>
    /// A lone release of a held Alt or Win key would open the menu bar or the Start menu.
    /// A press and release of an unassigned key in between stops that.
    /// </summary>
    public void MaskMenuActivation()
    {
        if (IsDown(NativeMethods.VK_LMENU) ||
            IsDown(NativeMethods.VK_RMENU) ||
            IsDown(NativeMethods.VK_LWIN) ||
            IsDown(NativeMethods.VK_RWIN))
        {
            Send(Key(UnassignedVk, up: false), Key(UnassignedVk, up: true));
        }
    }

    /// <summary>
    /// Waits for the hotkey's modifiers to go up on their own, and releases them
    /// synthetically if they are still held when the timeout runs out.
    /// </summary>
    public async Task WaitForModifiersReleasedAsync(int timeoutMs, CancellationToken cancellationToken = default)
    {
        // With a 300 ms timeout this polls about 30 times at 10 ms, then forces the release.
        var deadline = Environment.TickCount64 + timeoutMs;
        while (AnyModifierDown())
        {
            if (Environment.TickCount64 >= deadline)
            {
                var held = Modifiers.Where(vk => IsDown(vk)).ToArray();
                _log.Debug($"Modifiers still held after {timeoutMs} ms; releasing {held.Length} synthetically.");
                // Only keys still down are released. The short pause lets the target see the
                // releases before the next chord.
                Send(held.Select(vk => Key(vk, up: true)).ToArray());
                await Task.Delay(20, cancellationToken);
                return;
            }

            // Cancelling throws from Task.Delay and leaves any held modifiers untouched.
            await Task.Delay(10, cancellationToken);
        }
    }

    public void SendCopy()
    {
        SendCtrlChord(NativeMethods.VK_C);
    }

    public void SendPaste()
    {
        SendCtrlChord(NativeMethods.VK_V);
    }

    private void SendCtrlChord(ushort vk)
    {
        // Ctrl down, key down, key up, Ctrl up, in a single SendInput call, so no other input is
        // mixed into the chord.
        Send(
            Key(NativeMethods.VK_LCONTROL, false),
            Key(vk, false),
            Key(vk, true),
            Key(NativeMethods.VK_LCONTROL, true));
    }

    private void Send(params NativeMethods.INPUT[] inputs)
    {
        if (inputs.Length == 0)
        {
            return;
        }

        var sent = NativeMethods.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeMethods.INPUT>());
        // A partial count means some events were blocked. It is only logged, and the caller is not
        // told.
        if (sent != inputs.Length)
        {
            // UIPI: this process is not elevated, and the focused window is.
            _log.Warn($"SendInput delivered {sent} of {inputs.Length} events (error {Marshal.GetLastWin32Error()}). The target window may be running as administrator.");
        }
    }

    private static NativeMethods.INPUT Key(ushort vk, bool up)
    {
        var flags = up ? NativeMethods.KEYEVENTF_KEYUP : 0u;
        // Right Ctrl, Right Alt and the Win keys are extended keys, and they need this flag to be
        // seen as those keys.
        if (vk is NativeMethods.VK_LWIN or NativeMethods.VK_RWIN or NativeMethods.VK_RCONTROL or NativeMethods.VK_RMENU)
        {
            flags |= NativeMethods.KEYEVENTF_EXTENDEDKEY;
        }

        return new NativeMethods.INPUT
        {
            type = NativeMethods.INPUT_KEYBOARD,
            U = new NativeMethods.InputUnion
            {
                ki = new NativeMethods.KEYBDINPUT
                {
                    wVk = vk,
                    wScan = (ushort)NativeMethods.MapVirtualKeyW(vk, 0),
                    dwFlags = flags,
                    dwExtraInfo = ExtraInfo,
                },
            },
        };
    }
}
