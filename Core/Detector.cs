using System.Text;

namespace LayoutFix.Core;

/// <summary>A keyboard layout as a key-position table: the base and shifted character that each
/// key (by PC scan code, as <see cref="Hotkey.KeyCode"/>) types.</summary>
public sealed class KeyboardLayout
{
    private Dictionary<char, (int, bool)>? byChar;

    /// <summary>Windows' layout id, e.g. "0000040D".</summary>
    public required string Id { get; init; }
    /// <summary>Two-letter language code: "en", "he", "ru", "ar".</summary>
    public required string Language { get; init; }
    /// <summary>The layout's name as Windows shows it.</summary>
    public required string Name { get; init; }
    /// <summary>scan code → (base, shifted) characters.</summary>
    public required IReadOnlyDictionary<int, (char Base, char Shifted)> Keys { get; init; }

    /// <summary>The key and shift state that type <paramref name="c"/> here, or null when no key
    /// does.</summary>
    public (int Scan, bool Shifted)? KeyOf(char c)
    {
        if (byChar is null)
        {
            // Plain keys are entered first, so a character that two keys type maps to the one
            // typed without Shift.
            var map = new Dictionary<char, (int, bool)>();
            foreach (var (scan, k) in Keys) map.TryAdd(k.Base, (scan, false));
            foreach (var (scan, k) in Keys) map.TryAdd(k.Shifted, (scan, true));
            byChar = map;
        }
        return byChar.TryGetValue(c, out var key) ? key : null;
    }

    /// <summary>The word typed here, as the same keys type it in <paramref name="to"/>; null when a
    /// character has no key here.</summary>
    public string? Convert(string word, KeyboardLayout to)
    {
        var sb = new StringBuilder(word.Length);
        foreach (var c in word)
        {
            if (KeyOf(c) is not var (scan, shifted) || !to.Keys.TryGetValue(scan, out var k)) return null;
            var t = shifted ? k.Shifted : k.Base;
            // Arabic's lam-alef keys type two letters; their compatibility form spells them out.
            sb.Append(t is >= '\uFEF5' and <= '\uFEFC' ? t.ToString().Normalize(NormalizationForm.FormKC) : t);
        }
        return sb.ToString();
    }
}

/// <summary>The layouts the detector knows.</summary>
public sealed class LayoutRegistry
{
    /// <summary>US English, Hebrew (Standard), Russian and Arabic (101).</summary>
    public IReadOnlyList<KeyboardLayout> All { get; } = Layouts.All;
    /// <summary>The layouts of a language code.</summary>
    public IEnumerable<KeyboardLayout> LayoutsFor(string language) => All.Where(l => l.Language == language);
    /// <summary>The layout with a Windows layout id, or null.</summary>
    public KeyboardLayout? ById(string id) => All.FirstOrDefault(l => string.Equals(l.Id, id, StringComparison.OrdinalIgnoreCase))
        // Windows has several layouts for one language ("0002040D" is Hebrew (Standard)); the last
        // four digits name the language, and its table here stands for all of them.
        ?? All.FirstOrDefault(l => id.Length == 8 && l.Id.EndsWith(id[4..], StringComparison.OrdinalIgnoreCase));
    /// <summary>The first layout with a key that types <paramref name="c"/>, or null.</summary>
    public KeyboardLayout? Typing(char c) => All.FirstOrDefault(l => l.KeyOf(c) is not null);
}

/// <summary>How sure the detector is that a word was typed in the wrong layout.</summary>
public enum Confidence { High, Moderate, Low }

/// <summary>One conversion of a typed word into another layout, with the verdict on it.</summary>
public sealed record Detection(
    string Original, string Converted, Confidence Confidence, double Score,
    IReadOnlyList<string> Reasons, KeyboardLayout From, KeyboardLayout To);

/// <summary>One target layout tried for a word; Detection is null when the word doesn't convert
/// into it.</summary>
public readonly record struct Analysis(KeyboardLayout Target, Detection? Detection);

/// <summary>Tells a word typed in the wrong layout from one typed as meant, by the word lists in
/// Core/Words (one word a line, most frequent first, so the line number ranks a word).</summary>
public sealed class Detector
{
    private static readonly Dictionary<string, Dictionary<string, int>> ranks = new[] { "en", "he", "ru", "ar" }
        .ToDictionary(l => l, Load);
    private static readonly Dictionary<string, string> names = new()
        { ["en"] = "English", ["he"] = "Hebrew", ["ru"] = "Russian", ["ar"] = "Arabic" };
    private HashSet<string> kept = [];

    /// <summary>The layouts the detector converts between.</summary>
    public LayoutRegistry Registry { get; } = new();

    /// <summary>A language code, or empty = detect: text typed in this language's layout needs
    /// stronger evidence before it is changed.</summary>
    public string MainLanguage { get; set; } = "";

    /// <summary>Replaces the words the user kept (any language, in their lower-case form); a kept
    /// word is never flagged.</summary>
    public void SetKeptWords(IEnumerable<string> words) => kept = words.ToHashSet();

    /// <summary>The word typed in <paramref name="layout"/> converted into each other language's
    /// layouts (preferred ids first), best first.</summary>
    public IEnumerable<Analysis> Analyze(string word, KeyboardLayout layout, Sensitivity sensitivity, List<string> preferredIds)
    {
        int Preference(KeyboardLayout l) => preferredIds.IndexOf(l.Id) is var i and >= 0 ? i : int.MaxValue;
        return Registry.All.Where(t => t.Language != layout.Language)
            .Select(t => new Analysis(t, Rate(word, layout, t, sensitivity)))
            .OrderBy(a => a.Detection?.Confidence ?? Confidence.Low + 1)
            .ThenBy(a => Preference(a.Target))
            .ThenByDescending(a => a.Detection?.Score ?? 0)
            .ToList();
    }

    private Detection? Rate(string word, KeyboardLayout from, KeyboardLayout to, Sensitivity sensitivity)
    {
        var converted = from.Convert(word, to);
        // Arabic's B key types lam-alef, the same two letters as the G and H keys, so a typed
        // lam-alef may stand for either; the reading that gives a known word wins.
        if (from.Language == "ar" && word.Contains("لا") && from.Convert(word.Replace("لا", "\uFEFB"), to) is { } viaB
            && (converted is null || Rank(to.Language, viaB) >= 0 && Rank(to.Language, converted) < 0))
            converted = viaB;
        if (converted is null || converted == word) return null;

        if (kept.Contains(word.ToLowerInvariant()) || kept.Contains(Core(word).ToLowerInvariant()))
            return new(word, converted, Confidence.Low, 0, ["You kept this word"], from, to);

        var reasons = new List<string>();
        string target = names[to.Language], source = names[from.Language];
        double score;
        int rank = Rank(to.Language, converted);
        if (rank >= 0)
        {
            score = 3 + Tier(rank) / 2.0;
            reasons.Add(Tier(rank) > 0 ? $"A common {target} word" : $"A known {target} word");
        }
        else if (Plausible(to.Language, Core(converted)))
        {
            score = 1.5;
            reasons.Add($"Unknown, but spelled like {target}");
        }
        else
        {
            score = 0;
            reasons.Add($"Doesn't read as {target}");
        }

        int typedRank = Rank(from.Language, word);
        if (typedRank >= 0)
        {
            // A rare word as typed is weak evidence, so a common word in the other layout can still
            // outweigh it for a suggestion; a common one can't be outweighed.
            score -= Tier(typedRank) > 0 ? 3 + Tier(typedRank) : 2;
            reasons.Add(Tier(typedRank) > 0 ? $"As typed, a common {source} word" : $"As typed, a rare {source} word");
        }
        else reasons.Add($"As typed, not a known {source} word");

        if (Core(word).Length < 2)
        {
            score -= 2;
            reasons.Add("A single letter");
        }
        if (from.Language == MainLanguage)
        {
            score -= 1;
            reasons.Add("Typed in the main language's layout");
        }

        // Conservative raises both bars and Eager lowers them; Moderate moves half as far, so
        // Eager never suggests a conversion that nothing speaks for.
        double bar = sensitivity switch { Sensitivity.Conservative => 1, Sensitivity.Aggressive => -1, _ => 0 };
        var confidence = score >= 3 + bar ? Confidence.High : score >= 1 + bar / 2 ? Confidence.Moderate : Confidence.Low;
        return new(word, converted, confidence, score, reasons, from, to);
    }

    /// <summary>0 for a rare word, 1 for one of the 1000 most frequent, 2 for the 300 most.</summary>
    private static int Tier(int rank) => rank < 300 ? 2 : rank < 1000 ? 1 : 0;

    /// <summary>The word's line in the language's list, or -1; punctuation around it and case
    /// don't count.</summary>
    private static int Rank(string language, string word) =>
        ranks[language].TryGetValue(Core(word).ToLowerInvariant(), out var r) ? r : -1;

    /// <summary>The word without the non-letters at its ends.</summary>
    private static string Core(string word)
    {
        int a = 0, b = word.Length;
        while (a < b && !char.IsLetter(word[a])) a++;
        while (b > a && !char.IsLetter(word[b - 1])) b--;
        return word[a..b];
    }

    /// <summary>Whether an unknown word could be one of the language: its script's letters only, a
    /// vowel letter (Hebrew writes words without them), and the letters that only stand at a word's
    /// end (or never do) where they belong.</summary>
    private static bool Plausible(string language, string w)
    {
        if (w.Length == 0) return false;
        var last = w.Length - 1;
        var s = w.ToLowerInvariant();
        return language switch
        {
            "en" => s.All(c => c is >= 'a' and <= 'z') && s.IndexOfAny("aeiouy".ToCharArray()) >= 0,
            "ru" => s.All(c => c is >= 'а' and <= 'я' or 'ё') && s.IndexOfAny("аеёиоуыэюя".ToCharArray()) >= 0
                    && !"ьъы".Contains(s[0]),
            "he" => s.All(c => c is >= 'א' and <= 'ת') && s.IndexOfAny("ךםןףץ".ToCharArray()) is var f && (f < 0 || f == last)
                    && !"כמנפצ".Contains(s[last]),
            _ => s.All(c => Languages.IsArabicLetter(c.ToString())) && s.IndexOfAny("ةى".ToCharArray()) is var e && (e < 0 || e == last)
                 && (s.Length < 3 || s.IndexOfAny("اوي".ToCharArray()) >= 0),
        };
    }

    private static Dictionary<string, int> Load(string language)
    {
        using var stream = typeof(Detector).Assembly.GetManifestResourceStream($"Words.{language}.txt")!;
        using var reader = new StreamReader(stream);
        var map = new Dictionary<string, int>();
        for (int i = 0; reader.ReadLine() is { } line; i++) map.TryAdd(line, i);
        return map;
    }
}
