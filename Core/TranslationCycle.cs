namespace LayoutFix.Core;

/// <summary>
/// Where repeated presses of the Translate shortcut are in their round of languages. The source is
/// the language of the captured text, told by its letters; each press moves to the next chosen
/// language after it, and the round ends back on the source, which shows the original text.
/// A value type: a caller that changes its copy writes it back.
/// </summary>
public struct TranslationCycle
{
    /// <summary>The targets in press order; the last is the source.</summary>
    private readonly List<string> order;
    private int position;

    /// <param name="languages">The chosen language codes, English first.</param>
    public TranslationCycle(string original, List<string> languages)
    {
        Original = original;
        Source = SourceOf(original, languages);
        var chosen = languages.Distinct().ToList();
        int at = chosen.IndexOf(Source);
        // The round starts after the source (from the top when the source isn't chosen) and ends on it.
        order = [.. chosen.Skip(at + 1), .. chosen.Take(at), Source];
        position = 0;
        LastOutput = null;
    }

    public string Original { get; }
    public string Source { get; }
    /// <summary>The text last put in place of the original (the original itself after a full round).</summary>
    public string? LastOutput { get; set; }

    public string Target => order[position];
    public bool IsOriginal => Target == Source;
    /// <summary>The language the next press brings.</summary>
    public string Next => order[(position + 1) % order.Count];

    public void Advance() => position = (position + 1) % order.Count;

    /// <summary>True when the text is what this cycle last delivered or its original, so another
    /// press is the user asking for the next language. Line endings and outer spaces don't count:
    /// a field can hand back pasted text with either changed.</summary>
    public readonly bool Continues(string text)
    {
        string t = Plain(text);
        return t == Plain(Original) || (LastOutput is not null && t == Plain(LastOutput));
    }

    private static string Plain(string s) => s.Replace("\r\n", "\n").Replace('\r', '\n').Trim();

    /// <summary>The language whose letters are the most in the text: the first chosen language of
    /// that script, else the script's usual language.</summary>
    private static string SourceOf(string text, List<string> languages)
    {
        int hebrew = 0, arabic = 0, cyrillic = 0, latin = 0;
        foreach (var c in TextElements.Of(text))
        {
            if (Languages.IsHebrewLetter(c)) hebrew++;
            else if (Languages.IsArabicLetter(c)) arabic++;
            else if (Languages.IsCyrillicLetter(c)) cyrillic++;
            else if (c.Length > 0 && char.IsAsciiLetter(c[0])) latin++;
        }
        int most = Math.Max(Math.Max(hebrew, arabic), Math.Max(cyrillic, latin));
        string script = most == 0 || most == latin ? "en" : most == hebrew ? "he" : most == arabic ? "ar" : "ru";
        return languages.FirstOrDefault(l => Script(l) == script) ?? script;
    }

    private static string Script(string language) => language switch
    {
        "he" or "yi" => "he",
        "ar" or "fa" or "ur" => "ar",
        "ru" or "uk" or "be" or "bg" or "mk" or "sr" or "kk" => "ru",
        _ => "en",
    };
}
