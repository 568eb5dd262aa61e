using System.Text.Json.Serialization;

namespace LayoutFix.Core;

/// <summary>The modifier keys a shortcut holds.</summary>
[Flags]
public enum Modifiers { None = 0, Ctrl = 1, Alt = 2, Shift = 4, Win = 8 }

public static class ModifiersExtensions
{
    /// <summary>True when every bit of flag is in the set.</summary>
    public static bool Contains(this Modifiers set, Modifiers flag) => (set & flag) == flag;
}

/// <summary>
/// A shortcut: modifiers and a key position. The key code is the PC scan code of the key
/// (0xE0-prefixed for the extended keys), so a shortcut names where the key is on the keyboard, not
/// what a layout types with it, and works in every layout.
/// </summary>
public readonly record struct Hotkey(Modifiers Modifiers, int KeyCode);

/// <summary>A PC set-1 scan code and whether the key sends the 0xE0 prefix.</summary>
public readonly record struct ScanCode(byte Code, bool Extended)
{
    /// <summary>The form MapVirtualKeyEx's MAPVK_VSC_TO_VK_EX takes: 0xE0 in the high byte for an
    /// extended key.</summary>
    public uint ToMapVirtualKeyCode() => Extended ? 0xE000u | Code : Code;
}

/// <summary>The key positions a shortcut can use, with the name each is shown by.</summary>
public static class KeyPositions
{
    private static readonly Dictionary<int, string> names = Build();

    private static Dictionary<int, string> Build()
    {
        var d = new Dictionary<int, string>
        {
            [0x01] = "Esc", [0x0C] = "-", [0x0D] = "=", [0x0E] = "Backspace", [0x0F] = "Tab",
            [0x1A] = "[", [0x1B] = "]", [0x1C] = "Enter", [0x27] = ";", [0x28] = "'", [0x29] = "`",
            [0x2B] = "\\", [0x33] = ",", [0x34] = ".", [0x35] = "/", [0x39] = "Space",
            [0x57] = "F11", [0x58] = "F12",
            [0xE047] = "Home", [0xE048] = "Up", [0xE049] = "PageUp", [0xE04B] = "Left",
            [0xE04D] = "Right", [0xE04F] = "End", [0xE050] = "Down", [0xE051] = "PageDown",
            [0xE052] = "Insert", [0xE053] = "Delete",
        };
        // The digit row runs 1..9 then 0 from 0x02; the letter rows follow the keyboard's rows.
        for (int i = 0; i < 10; i++) d[0x02 + i] = ((i + 1) % 10).ToString();
        foreach (var (start, row) in new[] { (0x10, "QWERTYUIOP"), (0x1E, "ASDFGHJKL"), (0x2C, "ZXCVBNM") })
            for (int i = 0; i < row.Length; i++) d[start + i] = row[i].ToString();
        for (int i = 0; i < 10; i++) d[0x3B + i] = "F" + (i + 1);
        return d;
    }

    /// <summary>The scan code of a key code, or null for a position this table doesn't know.</summary>
    public static ScanCode? Scan(int keyCode) =>
        names.ContainsKey(keyCode) ? new ScanCode((byte)(keyCode & 0xFF), keyCode > 0xFF) : null;

    /// <summary>The key's name as shortcuts show it ("A", "F4", "Space", "."), or null.</summary>
    public static string? Name(int keyCode) => names.GetValueOrDefault(keyCode);

    /// <summary>The key code shown by a name, or null.</summary>
    public static int? FromName(string name)
    {
        foreach (var (code, n) in names)
            if (n == name) return code;
        return null;
    }
}

public static class Hotkeys
{
    /// <summary>Ctrl+Alt+Space: converts the flagged word and switches the keyboard.</summary>
    public static readonly Hotkey DefaultCorrection = new(Modifiers.Ctrl | Modifiers.Alt, 0x39);
    /// <summary>Ctrl+Alt+K: keeps the flagged words as typed.</summary>
    public static readonly Hotkey DefaultKeep = new(Modifiers.Ctrl | Modifiers.Alt, 0x25);
    /// <summary>Ctrl+Alt+I.</summary>
    public static readonly Hotkey DefaultImprove = new(Modifiers.Ctrl | Modifiers.Alt, 0x17);
    /// <summary>Ctrl+Alt+T.</summary>
    public static readonly Hotkey DefaultTranslate = new(Modifiers.Ctrl | Modifiers.Alt, 0x14);

    private static readonly (Modifiers Flag, string Name)[] order =
        [(Modifiers.Ctrl, "Ctrl"), (Modifiers.Alt, "Alt"), (Modifiers.Win, "Win"), (Modifiers.Shift, "Shift")];

    /// <summary>"Ctrl+Alt+Delete", "Win+Shift+S": the modifiers in one fixed order, then the key.</summary>
    public static string Display(Hotkey hk) =>
        string.Join("+", order.Where(m => hk.Modifiers.Contains(m.Flag)).Select(m => m.Name)
            .Append(KeyPositions.Name(hk.KeyCode) ?? $"Key {hk.KeyCode:X}"));
}

/// <summary>The shape a shortcut is kept in settings.json: the key's name and the modifiers' names,
/// readable and stable across versions.</summary>
public sealed class StoredHotkey
{
    [JsonPropertyName("key")] public string Key { get; set; } = "";
    [JsonPropertyName("modifiers")] public List<string> Modifiers { get; set; } = [];

    public static StoredHotkey From(Hotkey hk) => new()
    {
        Key = KeyPositions.Name(hk.KeyCode) ?? "",
        Modifiers = Enum.GetValues<Core.Modifiers>()
            .Where(m => m != Core.Modifiers.None && hk.Modifiers.Contains(m)).Select(m => m.ToString()).ToList(),
    };

    /// <summary>Null for a key or modifier name this version can't map.</summary>
    public Hotkey? ToHotkey()
    {
        if (KeyPositions.FromName(Key) is not int code) return null;
        var mods = Core.Modifiers.None;
        foreach (string m in Modifiers)
        {
            if (!Enum.TryParse(m, out Core.Modifiers flag) || flag == Core.Modifiers.None) return null;
            mods |= flag;
        }
        return new Hotkey(mods, code);
    }
}
