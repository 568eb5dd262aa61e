namespace LayoutFix.Core;

// SKELETON: the detector helper fills the bodies; the public shapes below are agreed with the
// engine and the controller, so keep them (add private members freely).

/// <summary>A keyboard layout as a key-position table: the base and shifted character that each
/// key (by PC scan code, as <see cref="Hotkey.KeyCode"/>) types.</summary>
public sealed class KeyboardLayout
{
    /// <summary>Windows' layout id, e.g. "0000040D".</summary>
    public required string Id { get; init; }
    /// <summary>Two-letter language code: "en", "he", "ru", "ar".</summary>
    public required string Language { get; init; }
    public required string Name { get; init; }
    /// <summary>scan code → (base, shifted) characters.</summary>
    public required IReadOnlyDictionary<int, (char Base, char Shifted)> Keys { get; init; }
}

/// <summary>The layouts the detector knows.</summary>
public sealed class LayoutRegistry
{
    public IReadOnlyList<KeyboardLayout> All { get; } = [];
    public IEnumerable<KeyboardLayout> LayoutsFor(string language) => throw new NotImplementedException();
    public KeyboardLayout? ById(string id) => throw new NotImplementedException();
}

public enum Confidence { High, Moderate, Low }

/// <summary>One conversion of a typed word into another layout, with the verdict on it.</summary>
public sealed record Detection(
    string Original, string Converted, Confidence Confidence, double Score,
    IReadOnlyList<string> Reasons, KeyboardLayout From, KeyboardLayout To);

/// <summary>One target layout tried for a word; Detection is null when the word doesn't convert
/// into it.</summary>
public readonly record struct Analysis(KeyboardLayout Target, Detection? Detection);

public sealed class Detector
{
    public LayoutRegistry Registry { get; } = new();

    /// <summary>A language code, or empty = detect: text typed in this language's layout needs
    /// stronger evidence before it is changed.</summary>
    public string MainLanguage { get; set; } = "";

    /// <summary>Replaces the words the user kept (any language, in their Lowercased form); a kept
    /// word is never flagged.</summary>
    public void SetKeptWords(IEnumerable<string> words) => throw new NotImplementedException();

    /// <summary>The word typed in <paramref name="layout"/> converted into each other language's
    /// layouts (preferred ids first), best first.</summary>
    public IEnumerable<Analysis> Analyze(string word, KeyboardLayout layout, Sensitivity sensitivity, List<string> preferredIds)
        => throw new NotImplementedException();
}
