using System.Runtime.InteropServices;
using System.Windows.Threading;
using LayoutFix.Core;

namespace LayoutFix.Windows;

/// <summary>The low-level keyboard hook, with mouse clicks and focus changes: every physical key press
/// reaches the callbacks, which run on the UI thread inside the hook and so must return quickly.
/// Injected input, this program's own included, is let through untouched.</summary>
public sealed unsafe class KeyboardHook : IDisposable
{
    private const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14, VK_CAPITAL = 0x14, VK_LWIN = 0x5B, VK_RWIN = 0x5C,
        VK_LSHIFT = 0xA0, VK_RSHIFT = 0xA1, VK_LCONTROL = 0xA2, VK_RCONTROL = 0xA3, VK_LMENU = 0xA4, VK_RMENU = 0xA5;
    private const uint LLKHF_EXTENDED = 0x1, LLKHF_INJECTED = 0x10, EVENT_SYSTEM_FOREGROUND = 0x3, EVENT_OBJECT_FOCUS = 0x8005;

    // Windows keeps only the function pointers, so the delegates live in fields: a collected one would
    // crash the next key press.
    private readonly Native.HookProc keyProc, mouseProc;
    private readonly Native.WinEventProc focusProc;
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    // Keys whose press was swallowed: their repeats and release go too, so no app sees half a key.
    private readonly HashSet<uint> swallowed = [];
    private readonly List<nint> focusHooks = [];
    private nint keyHook, mouseHook;
    private Action<Hotkey?>? recorder;

    /// <summary>A key pressed with Ctrl, Alt or Win held (Ctrl+Alt only with the left Alt, since Ctrl with
    /// the right Alt is AltGr, which types); true swallows it.</summary>
    public Func<Hotkey, bool>? Chord { get; set; }
    /// <summary>The text a key typed (with Shift, Caps Lock or AltGr), in the layout of the window in
    /// front, and that layout's id. A dead key reports nothing, and the key after it reports what it
    /// types on its own.</summary>
    public Action<string, string>? Typed { get; set; }
    /// <summary>Backspace without Ctrl, Alt or Win.</summary>
    public Action? Backspace { get; set; }
    /// <summary>Enter with the modifiers held; true swallows it.</summary>
    public Func<Modifiers, bool>? Enter { get; set; }
    /// <summary>The caret may have moved or the text around it changed: a navigation key, Tab, Esc,
    /// Delete, a shortcut nobody claimed, or a mouse click.</summary>
    public Action? CaretMoved { get; set; }
    /// <summary>The window in front or the focused element changed; the id of the process that owns it.</summary>
    public event Action<uint>? FocusChanged;

    /// <summary>Must be made on the UI thread, whose message loop runs the hooks.</summary>
    public KeyboardHook() { keyProc = OnKey; mouseProc = OnMouse; focusProc = OnFocus; }

    /// <summary>Installs the hooks; false when Windows refuses the keyboard hook.</summary>
    public bool Install()
    {
        nint module = Marshal.GetHINSTANCE(typeof(KeyboardHook).Module);
        keyHook = Native.SetWindowsHookEx(WH_KEYBOARD_LL, keyProc, module, 0);
        if (keyHook == 0)
        {
            Diag.Log($"keyboard hook: Windows refused it (error {Marshal.GetLastPInvokeError()})", force: true);
            return false;
        }
        // Without the mouse hook only clicks go unnoticed, so its failure is not fatal.
        mouseHook = Native.SetWindowsHookEx(WH_MOUSE_LL, mouseProc, module, 0);
        // Out of context (flag 0): the events arrive through this thread's message loop.
        foreach (uint ev in (ReadOnlySpan<uint>)[EVENT_SYSTEM_FOREGROUND, EVENT_OBJECT_FOCUS])
            focusHooks.Add(Native.SetWinEventHook(ev, ev, 0, focusProc, 0, 0, 0));
        return true;
    }

    /// <summary>Hands the next chord (modifiers alone don't end it) to <paramref name="onKey"/> and
    /// swallows it; null cancels a pending recording.</summary>
    public void RecordNext(Action<Hotkey?>? onKey) => recorder = onKey;

    /// <summary>Removes the hooks.</summary>
    public void Dispose()
    {
        if (keyHook != 0) Native.UnhookWindowsHookEx(keyHook);
        if (mouseHook != 0) Native.UnhookWindowsHookEx(mouseHook);
        foreach (nint h in focusHooks) if (h != 0) Native.UnhookWinEvent(h);
        keyHook = mouseHook = 0;
        focusHooks.Clear();
    }

    private nint OnKey(int code, nint wParam, nint lParam)
    {
        // An exception must not unwind into Windows, which would end the program; the key then passes.
        try
        {
            if (code >= 0 && Handle(wParam is 0x100 or 0x104, *(Native.KBDLLHOOKSTRUCT*)lParam)) return 1; // WM_(SYS)KEYDOWN
        }
        catch (Exception e) { Diag.Log("keyboard hook: " + e.GetType().Name, dedupe: true); }
        return Native.CallNextHookEx(0, code, wParam, lParam);
    }

    private bool Handle(bool down, in Native.KBDLLHOOKSTRUCT k)
    {
        if ((k.flags & LLKHF_INJECTED) != 0 || k.dwExtraInfo == TextInjector.Marker) return false;
        if (!down) return swallowed.Remove(k.vkCode);
        if (swallowed.Contains(k.vkCode)) return true;
        // Shift, Ctrl, Alt and Win, generic and sided.
        if (k.vkCode is >= 0x10 and <= 0x12 or >= 0xA0 and <= 0xA5 or VK_LWIN or VK_RWIN) return false;

        // The physical state before this key; the hook runs before Windows updates it.
        bool ctrl = Held(VK_LCONTROL) || Held(VK_RCONTROL), lAlt = Held(VK_LMENU), rAlt = Held(VK_RMENU);
        bool win = Held(VK_LWIN) || Held(VK_RWIN), shift = Held(VK_LSHIFT) || Held(VK_RSHIFT);
        // On AltGr layouts Windows presses a left Ctrl along with the right Alt, so Ctrl with only the
        // right Alt is typing, not a shortcut.
        bool altGr = ctrl && rAlt && !lAlt;
        Modifiers mods = (shift ? Modifiers.Shift : 0) | (win ? Modifiers.Win : 0);
        if (!altGr) mods |= (ctrl ? Modifiers.Ctrl : 0) | (lAlt || rAlt ? Modifiers.Alt : 0);
        int keyCode = (int)(k.scanCode & 0xFF) | ((k.flags & LLKHF_EXTENDED) != 0 ? 0xE000 : 0);

        if (recorder is { } record)
        {
            recorder = null;
            Swallow(k.vkCode, mods);
            // Delivered after the hook returns: the recorder redraws and probes the shortcut, which is
            // too slow for a hook.
            dispatcher.InvokeAsync(() => record(new Hotkey(mods, keyCode)));
            return true;
        }
        bool chord = (mods & (Modifiers.Ctrl | Modifiers.Alt | Modifiers.Win)) != 0;
        if (chord && Chord?.Invoke(new Hotkey(mods, keyCode)) == true) { Swallow(k.vkCode, mods); return true; }
        switch (k.vkCode)
        {
            case 0x0D: // Enter, the main one and the keypad's
                if (Enter?.Invoke(mods) != true) return false;
                Swallow(k.vkCode, mods);
                return true;
            case 0x08 when !chord:
                Backspace?.Invoke();
                return false;
            case 0x09 or 0x1B or >= 0x21 and <= 0x28 or 0x2E: // Tab, Esc, PageUp to the arrows, Delete
                CaretMoved?.Invoke();
                return false;
        }
        // A shortcut nobody claimed (Ctrl+V, Ctrl+Z, Ctrl+Backspace, Alt+Tab) may change the text around the caret.
        if (chord) { CaretMoved?.Invoke(); return false; }
        if (Typed is { } typed)
        {
            nint hkl = WindowsKeyboardLayout.ForegroundHandle();
            Modifiers state = (shift ? Modifiers.Shift : 0) | (altGr ? Modifiers.Ctrl | Modifiers.Alt : 0);
            // GetKeyState's toggle bit follows Caps Lock even while this program is in the background.
            bool caps = (Native.GetKeyState(VK_CAPITAL) & 1) != 0;
            if (WindowsKeyboardLayout.ToText(hkl, k.vkCode, k.scanCode, state, caps, out string text) > 0 && !char.IsControl(text[0]))
                typed(text, WindowsKeyboardLayout.IdOf(hkl));
        }
        return false;
    }

    private void Swallow(uint vk, Modifiers mods)
    {
        swallowed.Add(vk);
        if ((mods & (Modifiers.Alt | Modifiers.Win)) != 0) TextInjector.Mask();
    }

    private static bool Held(int vk) => Native.GetAsyncKeyState(vk) < 0;

    private nint OnMouse(int code, nint wParam, nint lParam)
    {
        // A press of any button may put the caret somewhere else, which ends the word being typed.
        if (code >= 0 && wParam is 0x201 or 0x204 or 0x207) Guard(() => CaretMoved?.Invoke()); // WM_L/R/MBUTTONDOWN
        return Native.CallNextHookEx(0, code, wParam, lParam);
    }

    private void OnFocus(nint hook, uint ev, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        if (hwnd == 0 || FocusChanged is not { } changed) return;
        Native.GetWindowThreadProcessId(hwnd, out uint pid);
        Guard(() => changed(pid));
    }

    // Callbacks run under a native frame; an exception escaping there would end the program.
    private static void Guard(Action a)
    {
        try { a(); }
        catch (Exception e) { Diag.Log("hook callback: " + e.GetType().Name, dedupe: true); }
    }
}
