/*
 * Checks hotkey handling: how chords are written for display, how key positions map to scan codes,
 * how a stored hotkey survives a JSON round trip or fails to map, and how the letter classes tell
 * scripts apart.
 */
using System.Text.Json;
using LayoutFix.Core;

namespace LayoutFix.Tests;

public class KeysTests
{
    /// <summary>
    /// The null-forgiving Value means an unknown key name here throws instead of giving null.
    /// </summary>
    private static Hotkey Chord(Modifiers mods, string key) => new(mods, KeyPositions.FromName(key)!.Value);

    [Theory]
    [InlineData(Modifiers.Ctrl | Modifiers.Alt, "Delete", "Ctrl+Alt+Delete")]
    [InlineData(Modifiers.Ctrl | Modifiers.Shift, "Esc", "Ctrl+Shift+Esc")]
    [InlineData(Modifiers.Win | Modifiers.Shift, "S", "Win+Shift+S")]
    [InlineData(Modifiers.Ctrl | Modifiers.Win, "F4", "Ctrl+Win+F4")]
    [InlineData(Modifiers.Win, ".", "Win+.")]
    [InlineData(Modifiers.Win, "Space", "Win+Space")]
    [InlineData(Modifiers.None, "A", "A")]
    public void DisplayWritesChordsAsTheConflictTablesName(Modifiers mods, string key, string expected) =>
        Assert.Equal(expected, Hotkeys.Display(Chord(mods, key)));

    [Fact]
    public void ExtendedKeysMapWithTheirPrefix()
    {
        // Delete's code carries the extended prefix, while A's fits in one byte; a key code with
        // no known position gives null.
        Assert.Equal(0xE053u, KeyPositions.Scan(Chord(Modifiers.None, "Delete").KeyCode)!.Value.ToMapVirtualKeyCode());
        Assert.Equal(0x1Eu, KeyPositions.Scan(Chord(Modifiers.None, "A").KeyCode)!.Value.ToMapVirtualKeyCode());
        Assert.Null(KeyPositions.Scan(0x7F));
    }

    [Fact]
    public void StoredHotkeyRoundTripsThroughJson()
    {
        var json = JsonSerializer.Serialize(StoredHotkey.From(Hotkeys.DefaultTranslate));
        Assert.Equal(Hotkeys.DefaultTranslate, JsonSerializer.Deserialize<StoredHotkey>(json)!.ToHotkey());
    }

    /// <summary>
    /// An unknown key or modifier name still deserializes, but ToHotkey turns it into null instead
    /// of throwing.
    /// </summary>
    [Theory]
    [InlineData("""{"key":"NoSuchKey","modifiers":["Ctrl"]}""")]
    [InlineData("""{"key":"A","modifiers":["Hyper"]}""")]
    public void StoredHotkeyThatCantBeMappedGivesNull(string json) =>
        Assert.Null(JsonSerializer.Deserialize<StoredHotkey>(json)!.ToHotkey());

    [Theory]
    [InlineData("שָׁלוֹם", "he")]
    [InlineData("مرحبا", "ar")]
    [InlineData("привет", "ru")]
    [InlineData("hello", "en")]
    public void LetterClassesTellTheScript(string word, string language)
    {
        // Split into text elements so the Hebrew word's points stay with their letters; each
        // script check must hold for every element, and only for its own language.
        var chars = TextElements.Of(word);
        Assert.Equal(language == "he", chars.All(Languages.IsHebrewLetter));
        Assert.Equal(language == "ar", chars.All(Languages.IsArabicLetter));
        Assert.Equal(language == "ru", chars.All(Languages.IsCyrillicLetter));
    }
}
