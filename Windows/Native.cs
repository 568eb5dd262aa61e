using System.Runtime.InteropServices;

namespace LayoutFix.Windows;

/// <summary>The Win32 functions and constants the program calls. Pointers and plain numbers keep every
/// signature blittable, so no marshalling stub runs inside the keyboard hook.</summary>
public static unsafe class Native
{
    private const string User = "user32.dll";

    /// <summary>PlaySound flags: play without waiting, from memory, and stay silent rather than fall back
    /// to the default sound.</summary>
    public const uint SND_ASYNC = 0x1, SND_NODEFAULT = 0x2, SND_MEMORY = 0x4;
    /// <summary>The extended window style slot and the styles the translation window adds.</summary>
    public const int GWL_EXSTYLE = -20, WS_EX_TOPMOST = 0x8, WS_EX_TOOLWINDOW = 0x80;
    /// <summary>SetWindowPos's place above every non-topmost window.</summary>
    public const nint HWND_TOPMOST = -1;
    /// <summary>SetWindowPos flags: keep the size, don't take focus.</summary>
    public const uint SWP_NOSIZE = 0x1, SWP_NOACTIVATE = 0x10;

    /// <summary>A window rectangle in device pixels.</summary>
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
        /// <summary>Right minus Left.</summary>
        public readonly int Width => Right - Left;
        /// <summary>Bottom minus Top.</summary>
        public readonly int Height => Bottom - Top;
    }

    /// <summary>A point in device pixels.</summary>
    public struct POINT { public int X, Y; }

    // Windows fills it; the program only reads it through a pointer.
#pragma warning disable CS0649
    internal struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public nint dwExtraInfo; }
#pragma warning restore CS0649

    internal struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public nint dwExtraInfo; }

    // The padding makes the union as large as its biggest member, MOUSEINPUT, so the size matches
    // sizeof(INPUT) on both 32- and 64-bit Windows; SendInput rejects any other size.
    internal struct INPUT { public uint type; public KEYBDINPUT ki; private long pad; }

    internal delegate nint HookProc(int code, nint wParam, nint lParam);
    internal delegate void WinEventProc(nint hook, uint ev, nint hwnd, int idObject, int idChild, uint thread, uint time);

    [DllImport("winmm.dll", EntryPoint = "PlaySoundW")]
    public static extern bool PlaySound(byte* sound, nint module, uint flags);

    /// <summary>64-bit entry point: the program targets 64-bit Windows.</summary>
    [DllImport(User, EntryPoint = "GetWindowLongPtrW")]
    public static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport(User, EntryPoint = "SetWindowLongPtrW")]
    public static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
    [DllImport(User)] public static extern bool GetWindowRect(nint hwnd, ref RECT rect);
    [DllImport(User)] public static extern bool GetCursorPos(ref POINT point);
    [DllImport(User)] public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport(User)] public static extern nint GetForegroundWindow();
    [DllImport(User)] public static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    /// <summary>What a GUI thread shows: the window that holds its text caret, and the caret's
    /// rectangle in that window's client pixels.</summary>
    public struct GUITHREADINFO
    {
        public int cbSize, flags;
        public nint hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret;
        public RECT rcCaret;
    }
    [DllImport(User)] public static extern bool GetGUIThreadInfo(uint thread, ref GUITHREADINFO info);
    [DllImport(User)] public static extern bool ClientToScreen(nint hwnd, ref POINT point);
    [DllImport(User, EntryPoint = "MapVirtualKeyExW")]
    public static extern uint MapVirtualKeyEx(uint code, uint mapType, nint hkl);
    [DllImport(User, SetLastError = true)] public static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);
    [DllImport(User)] public static extern bool UnregisterHotKey(nint hwnd, int id);

    [DllImport(User, SetLastError = true, EntryPoint = "SetWindowsHookExW")]
    internal static extern nint SetWindowsHookEx(int id, HookProc proc, nint module, uint thread);
    [DllImport(User)] internal static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport(User)] internal static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport(User)]
    internal static extern nint SetWinEventHook(uint min, uint max, nint module, WinEventProc proc, uint pid, uint thread, uint flags);
    [DllImport(User)] internal static extern bool UnhookWinEvent(nint hook);
    [DllImport(User)] internal static extern short GetAsyncKeyState(int vk);
    [DllImport(User)] internal static extern short GetKeyState(int vk);
    [DllImport(User)] internal static extern uint SendInput(uint count, INPUT* inputs, int size);
    [DllImport(User)] internal static extern uint GetClipboardSequenceNumber();
    [DllImport(User)] internal static extern int ToUnicodeEx(uint vk, uint scan, byte* state, char* buffer, int size, uint flags, nint hkl);
    [DllImport(User)] internal static extern nint GetKeyboardLayout(uint thread);
    [DllImport(User)] internal static extern int GetKeyboardLayoutList(int count, nint* list);
    [DllImport(User, EntryPoint = "PostMessageW")] internal static extern bool PostMessage(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    internal static extern int SHLoadIndirectString(string source, char* buffer, int size, nint reserved);

    [DllImport("kernel32.dll")] internal static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")] internal static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW")]
    internal static extern bool QueryFullProcessImageName(nint process, uint flags, char* name, ref int size);
}
