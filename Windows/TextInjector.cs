using System.Runtime.InteropServices;

namespace LayoutFix.Windows;

/// <summary>Keystrokes sent to the focused app through SendInput, each marked so the keyboard hook
/// ignores them.</summary>
public static unsafe class TextInjector
{
    /// <summary>The dwExtraInfo every injected key carries.</summary>
    internal const nint Marker = 0x4C46_4958;

    private const ushort VK_BACK = 0x08, VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LWIN = 0x5B, VK_RWIN = 0x5C;
    // An unassigned virtual key: pressing it means nothing to any app.
    private const ushort VK_MASK = 0xE8;
    private const uint KEYEVENTF_KEYUP = 0x2, KEYEVENTF_UNICODE = 0x4;

    /// <summary>Ctrl+V.</summary>
    public static void Paste() => Chord('V');

    /// <summary>Ctrl+C.</summary>
    public static void Copy() => Chord('C');

    /// <summary>Ctrl+A.</summary>
    public static void SelectAll() => Chord('A');

    /// <summary>Whether Shift (unless left out), Ctrl, Alt or a Windows key is physically down; an
    /// injected Ctrl+V would combine with them.</summary>
    public static bool ModifiersHeld(bool shift = true)
    {
        foreach (int vk in (ReadOnlySpan<int>)[VK_SHIFT, VK_CONTROL, VK_MENU, VK_LWIN, VK_RWIN])
            if ((shift || vk != VK_SHIFT) && Native.GetAsyncKeyState(vk) < 0) return true;
        return false;
    }

    /// <summary>The clipboard's change counter; it moves on every copy, even of the same text.</summary>
    public static uint ClipboardSequence() => Native.GetClipboardSequenceNumber();

    /// <summary>Presses Backspace n times.</summary>
    public static void Backspaces(int n)
    {
        if (n <= 0) return;
        var keys = new Native.INPUT[n * 2];
        for (int i = 0; i < n; i++) { keys[2 * i] = Key(VK_BACK, 0); keys[2 * i + 1] = Key(VK_BACK, KEYEVENTF_KEYUP); }
        Send(keys);
    }

    /// <summary>Types text as Unicode characters, whatever the focused window's layout.</summary>
    public static void Type(string text)
    {
        var keys = new Native.INPUT[text.Length * 2];
        for (int i = 0; i < text.Length; i++)
        {
            // Each UTF-16 unit goes on its own, so a surrogate pair arrives as its two halves, which is
            // how Windows delivers it to the app.
            keys[2 * i] = Key(0, KEYEVENTF_UNICODE, text[i]);
            keys[2 * i + 1] = Key(0, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP, text[i]);
        }
        Send(keys);
    }

    /// <summary>Presses and releases a key that does nothing. When the hook swallows a key while Alt or a
    /// Windows key is held, that key's release would otherwise look like a lone press and open Start or
    /// the app's menu.</summary>
    internal static void Mask() => Send([Key(VK_MASK, 0), Key(VK_MASK, KEYEVENTF_KEYUP)]);

    private static void Chord(char letter)
    {
        // Letter keys have the same virtual key in every layout, so Ctrl+V pastes in Hebrew or Russian too.
        Send([Key(VK_CONTROL, 0), Key(letter, 0), Key(letter, KEYEVENTF_KEYUP), Key(VK_CONTROL, KEYEVENTF_KEYUP)]);
    }

    private static Native.INPUT Key(ushort vk, uint flags, char unicode = '\0') => new()
    {
        type = 1, // INPUT_KEYBOARD
        ki = new Native.KEYBDINPUT
        {
            wVk = vk,
            // Apps that read scan codes see the key's real position; MAPVK_VK_TO_VSC on the current layout.
            wScan = unicode != '\0' ? unicode : (ushort)Native.MapVirtualKeyEx(vk, 0, 0),
            dwFlags = flags,
            dwExtraInfo = Marker,
        },
    };

    private static void Send(Native.INPUT[] keys)
    {
        // SendInput stops short only when input is blocked; a higher-privilege window in front drops the
        // keys without saying so, which the callers notice when the text doesn't show up.
        fixed (Native.INPUT* p = keys)
            if (Native.SendInput((uint)keys.Length, p, sizeof(Native.INPUT)) != keys.Length)
                Diag.Log("input: Windows blocked the keystrokes", dedupe: true);
    }
}
