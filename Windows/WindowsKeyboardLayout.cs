using System.Collections.Concurrent;
using System.Globalization;
using LayoutFix.Core;
using Microsoft.Win32;

namespace LayoutFix.Windows;

/// <summary>A keyboard layout installed in Windows.</summary>
public sealed unsafe class WindowsKeyboardLayout
{
    private const string LayoutsKey = @"SYSTEM\CurrentControlSet\Control\Keyboard Layouts";
    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_CAPITAL = 0x14,
        VK_LSHIFT = 0xA0, VK_LCONTROL = 0xA2, VK_RMENU = 0xA5;
    // ToUnicodeEx flag: leave the keyboard state alone, so a dead key the user just pressed still
    // combines with the next key in the app (Windows 10 1607 and later).
    private const uint KeepState = 0x4;

    private static readonly ConcurrentDictionary<nint, string> ids = new();
    private readonly nint hkl;

    /// <summary>The layout's id as Windows writes it, e.g. "0000040D".</summary>
    public string Id { get; }
    /// <summary>The two-letter code of the layout's language, e.g. "he"; empty when Windows has none.</summary>
    public string LanguageCode { get; }
    /// <summary>The layout's name as Windows shows it, e.g. "Hebrew (Standard)".</summary>
    public string LocalizedName { get; }

    private WindowsKeyboardLayout(nint hkl)
    {
        this.hkl = hkl;
        Id = IdOf(hkl);
        try { LanguageCode = CultureInfo.GetCultureInfo((int)(hkl & 0xFFFF)).TwoLetterISOLanguageName; }
        catch (CultureNotFoundException) { LanguageCode = ""; }
        LocalizedName = NameOf(Id);
    }

    /// <summary>The layouts in the user's Windows language list, in its order.</summary>
    public static IReadOnlyList<WindowsKeyboardLayout> Installed() => Handles().Select(h => new WindowsKeyboardLayout(h)).ToList();

    /// <summary>The layout of the window in front, or null when no window is.</summary>
    public static string? CurrentId() => Native.GetForegroundWindow() == 0 ? null : IdOf(ForegroundHandle());

    /// <summary>Asks the window in front to change to the installed layout with this id.</summary>
    public static void Switch(string id)
    {
        nint hkl = Handles().FirstOrDefault(h => IdOf(h) == id);
        // WM_INPUTLANGCHANGEREQUEST: the window accepts it as if the user had switched.
        if (hkl != 0) Native.PostMessage(Native.GetForegroundWindow(), 0x50, 0, hkl);
    }

    /// <summary>What the key at this position types with these modifiers in this layout (Ctrl+Alt is
    /// AltGr); empty when it types nothing. <paramref name="deadKeyState"/> is set to the accent of a dead
    /// key, and to 0 for any other key.</summary>
    public string Translate(int keyCode, Modifiers modifiers, ref uint deadKeyState)
    {
        uint scan = (uint)keyCode & 0xFF;
        // MAPVK_VSC_TO_VK_EX: the virtual key this layout gives the position.
        uint vk = Native.MapVirtualKeyEx(keyCode > 0xFF ? 0xE000 | scan : scan, 3, hkl);
        int n = ToText(hkl, vk, scan, modifiers, false, out string text);
        deadKeyState = n < 0 ? text[0] : 0u;
        return n > 0 ? text : "";
    }

    /// <summary>The layout of the window in front (its thread's layout).</summary>
    internal static nint ForegroundHandle() =>
        Native.GetKeyboardLayout(Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out _));

    /// <summary>ToUnicodeEx for a key with these modifiers, without changing any keyboard state. Returns
    /// its count: below 0 for a dead key (text holds the accent), 0 for nothing.</summary>
    internal static int ToText(nint hkl, uint vk, uint scan, Modifiers modifiers, bool capsLock, out string text)
    {
        text = "";
        if (vk == 0) return 0;
        byte* state = stackalloc byte[256];
        new Span<byte>(state, 256).Clear();
        // The layout tables read the generic modifier keys; the sided ones are set too for layouts that care.
        if (modifiers.Contains(Modifiers.Shift)) state[VK_SHIFT] = state[VK_LSHIFT] = 0x80;
        if (modifiers.Contains(Modifiers.Ctrl)) state[VK_CONTROL] = state[VK_LCONTROL] = 0x80;
        if (modifiers.Contains(Modifiers.Alt)) state[VK_MENU] = state[VK_RMENU] = 0x80;
        if (capsLock) state[VK_CAPITAL] = 1;
        char* buffer = stackalloc char[8];
        int n = Native.ToUnicodeEx(vk, scan, state, buffer, 8, KeepState, hkl);
        if (n != 0) text = new string(buffer, 0, n > 0 ? Math.Min(n, 8) : 1);
        return n;
    }

    /// <summary>The id Windows gives a layout handle: the language in the low word, and in the high word
    /// either the layout's own language, a "Layout Id" from the registry (0xFnnn) or an input method
    /// (0xEnnn, the whole handle).</summary>
    internal static string IdOf(nint hkl) => ids.GetOrAdd(hkl, h =>
    {
        uint high = (uint)(h >> 16) & 0xFFFF;
        if ((high & 0xF000) == 0xE000) return ((uint)h).ToString("X8");
        if ((high & 0xF000) != 0xF000) return high.ToString("X8");
        string layoutId = (high & 0x0FFF).ToString("X4");
        using RegistryKey? all = Registry.LocalMachine.OpenSubKey(LayoutsKey);
        foreach (string name in all?.GetSubKeyNames() ?? [])
        {
            using RegistryKey? key = all!.OpenSubKey(name);
            if (string.Equals(key?.GetValue("Layout Id") as string, layoutId, StringComparison.OrdinalIgnoreCase)) return name.ToUpperInvariant();
        }
        return ((uint)h & 0xFFFF).ToString("X8");
    });

    private static nint[] Handles()
    {
        int n = Native.GetKeyboardLayoutList(0, null);
        var list = new nint[n];
        fixed (nint* p = list) n = Native.GetKeyboardLayoutList(n, p);
        return list[..n];
    }

    // The display name is a resource reference ("@%SystemRoot%\system32\input.dll,-5000") that resolves
    // in the user's Windows language; "Layout Text" is the English fallback.
    private static string NameOf(string id)
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(LayoutsKey + "\\" + id);
        if (key?.GetValue("Layout Display Name") is string source)
        {
            char* buffer = stackalloc char[256];
            if (Native.SHLoadIndirectString(source, buffer, 256, 0) == 0) return new string(buffer);
        }
        return key?.GetValue("Layout Text") as string ?? id;
    }
}
