using System.Globalization;

namespace LayoutFix.Core;

public static class TextElements
{
    /// <summary>The text's characters as a reader sees them (grapheme clusters), so a letter with
    /// its points or marks counts as one.</summary>
    public static List<string> Of(string text)
    {
        var list = new List<string>();
        var e = StringInfo.GetTextElementEnumerator(text);
        while (e.MoveNext()) list.Add(e.GetTextElement());
        return list;
    }
}

/// <summary>Which script a character belongs to, judged by its first code point.</summary>
public static class Languages
{
    public static bool IsHebrewLetter(string c) => c.Length > 0 && c[0] is >= '\u05D0' and <= '\u05EA';
    public static bool IsArabicLetter(string c) => c.Length > 0 && c[0] is >= '\u0621' and <= '\u064A' or >= '\u0671' and <= '\u06D3';
    public static bool IsCyrillicLetter(string c) => c.Length > 0 && c[0] is >= '\u0400' and <= '\u04FF';
}
