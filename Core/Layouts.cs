namespace LayoutFix.Core;

/// <summary>The key-position tables of the standard layouts of the languages the program works with.</summary>
internal static class Layouts
{
    // The keys that type characters, by scan code, in the order the strings below list them:
    // ` 1..0 - = / Q..P [ ] \ / A..L ; ' / Z..M , . /
    private static readonly int[] Order =
    [
        0x29, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D,
        0x10, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18, 0x19, 0x1A, 0x1B, 0x2B,
        0x1E, 0x1F, 0x20, 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28,
        0x2C, 0x2D, 0x2E, 0x2F, 0x30, 0x31, 0x32, 0x33, 0x34, 0x35,
    ];

    // Hebrew and Arabic put the brackets' mirror images on the bracket keys, as Windows does. The
    // Arabic lam-alef keys type two letters; they stand here as the one ligature character that
    // Unicode has for each, and the detector spells them out.
    public static readonly KeyboardLayout[] All =
    [
        Make("00000409", "en", "US",
            "`1234567890-=qwertyuiop[]\\asdfghjkl;'zxcvbnm,./",
            "~!@#$%^&*()_+QWERTYUIOP{}|ASDFGHJKL:\"ZXCVBNM<>?"),
        Make("0000040D", "he", "Hebrew (Standard)",
            ";1234567890-=/'קראטוןםפ][\\שדגכעיחלךף,זסבהנמצתץ.",
            "~!@#$%^&*)(_+QWERTYUIOP}{|ASDFGHJKL:\"ZXCVBNM><?"),
        Make("00000419", "ru", "Russian",
            "ё1234567890-=йцукенгшщзхъ\\фывапролджэячсмитьбю.",
            "Ё!\"№;%:?*()_+ЙЦУКЕНГШЩЗХЪ/ФЫВАПРОЛДЖЭЯЧСМИТЬБЮ,"),
        Make("00000401", "ar", "Arabic (101)",
            "ذ1234567890-=ضصثقفغعهخحجد\\شسيبلاتنمكطئءؤر\uFEFBىةوزظ",
            "\u0651!@#$%^&*)(_+\u064e\u064b\u064f\u064c\uFEF9إ‘÷×؛<>|\u0650\u064d][\uFEF7أـ،/:\"~\u0652}{\uFEF5آ’,.؟"),
    ];

    private static KeyboardLayout Make(string id, string language, string name, string plain, string shifted)
    {
        var keys = new Dictionary<int, (char, char)>();
        for (int i = 0; i < Order.Length; i++) keys[Order[i]] = (plain[i], shifted[i]);
        return new KeyboardLayout { Id = id, Language = language, Name = name, Keys = keys };
    }
}
