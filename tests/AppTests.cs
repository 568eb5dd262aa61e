using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using LayoutFix.App;
using LayoutFix.Core;

namespace LayoutFix.Tests;

internal static class TestSettingsFolder
{
    /// <summary>SettingsStore keeps its file under the user's application data; tests point that at a
    /// folder of their own before anything reads it, so a real settings.json is never touched.</summary>
    [ModuleInitializer]
    internal static void Isolate() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("layoutfix-tests").FullName);
}

/// <summary>Every test that reads or writes settings.json runs in this one collection, one at a time.</summary>
[CollectionDefinition("settings", DisableParallelization = true)]
public class SettingsCollection { }

[Collection("settings")]
public class SettingsStoreTests : IDisposable
{
    public SettingsStoreTests() => Clean();
    public void Dispose() => Clean();

    private static void Clean()
    {
        Directory.CreateDirectory(SettingsStore.DirectoryPath);
        foreach (string f in new[] { SettingsStore.FilePath, SettingsStore.FilePath + ".bad" })
            File.Delete(f);
    }

    private static void Write(JsonObject o)
    {
        File.WriteAllText(SettingsStore.FilePath, o.ToJsonString());
    }

    [Fact]
    public void ValuesSurviveANewStoreAndOnlyTheFirstRunIsFirst()
    {
        var first = new SettingsStore();
        Assert.True(first.FirstRun);
        Assert.True(first.Enabled);
        Assert.Equal(CorrectionMode.AutoCorrect, first.CorrectionMode);
        first.SaveIfMissing();
        first.Sensitivity = Sensitivity.Aggressive;
        first.CorrectionMode = CorrectionMode.AlertAndConfirm;

        var second = new SettingsStore();
        Assert.False(second.FirstRun);
        Assert.Equal(Sensitivity.Aggressive, second.Sensitivity);
        Assert.Equal(CorrectionMode.AlertAndConfirm, second.CorrectionMode);
    }

    [Fact]
    public void AnUnreadableFileIsKeptAsBadAndDefaultsApply()
    {
        File.WriteAllText(SettingsStore.FilePath, "{ not json");
        var s = new SettingsStore();
        Assert.False(s.FirstRun);
        Assert.True(s.Enabled);
        Assert.Equal("{ not json", File.ReadAllText(SettingsStore.FilePath + ".bad"));
    }

    [Fact]
    public void AStoredShortcutThatCantBeReadFallsBackToTheDefault()
    {
        Write(new JsonObject { ["correctionHotkey"] = new JsonObject { ["key"] = "NoSuchKey" }, ["keepHotkey"] = "garbage" });
        var s = new SettingsStore();
        Assert.Equal(Hotkeys.DefaultCorrection, s.CorrectionHotkey);
        Assert.Equal(Hotkeys.DefaultKeep, s.KeepHotkey);
        s.KeepHotkey = Hotkeys.DefaultImprove;
        Assert.Equal(Hotkeys.DefaultImprove, new SettingsStore().KeepHotkey);
    }

    [Fact]
    public void KeptWordsAreLowerCasedCappedAndFollowRememberKept()
    {
        var s = new SettingsStore();
        s.AddKeptWord("Hello", "en");
        s.AddKeptWord("HELLO", "en");
        Assert.Equal(["hello"], s.KeptWords["en"]);

        s.RememberKept = false;
        s.AddKeptWord("skipped", "en");
        s.AddKeptWord("Added", "en", always: true);
        Assert.Equal(["hello", "added"], s.KeptWords["en"]);

        for (int i = 0; i < 2000; i++) s.AddKeptWord("w" + i, "ru", always: true);
        s.AddKeptWord("last", "ru", always: true);
        Assert.Equal(2000, s.KeptWords["ru"].Count);
        Assert.DoesNotContain("w0", s.KeptWords["ru"]);
    }

    [Fact]
    public void FixedWordsAreCountedOverTheLastDays()
    {
        string Day(int back) => DateTime.Today.AddDays(-back).ToString("yyyy-MM-dd");
        Write(new JsonObject { ["fixedWords"] = new JsonObject { [Day(6)] = 2, [Day(7)] = 5, [Day(90)] = 9 } });
        var s = new SettingsStore();
        s.CountFixedWords(3);
        s.CountFixedWords(-4);
        Assert.Equal(3, s.FixedWordsInLast(1));
        Assert.Equal(5, s.FixedWordsInLast(7));
        s.FlushFixedWords();
        // The count reached the file, and the day older than sixty was dropped on the way.
        var stored = JsonNode.Parse(File.ReadAllText(SettingsStore.FilePath))!["fixedWords"]!.AsObject();
        Assert.False(stored.ContainsKey(Day(90)));
        Assert.Equal(10, new SettingsStore().FixedWordsInLast(8));
    }

    [Fact]
    public void EngineConfigReflectsTheSettings()
    {
        var s = new SettingsStore();
        s.CorrectionMode = CorrectionMode.AlertAndConfirm;
        s.ExcludedApps = ["Notepad.exe"];
        s.PreferredA = "00000409";
        s.OtherLanguages = ["he"];
        s.LanguageLayouts = new() { ["he"] = "0000040D" };
        s.BlockControlEnter = false;
        var c = s.EngineConfig([]);
        Assert.Equal(CorrectionMode.AlertAndConfirm, c.CorrectionMode);
        Assert.Contains("notepad.exe", c.ExcludedApps);
        Assert.Contains("layoutfix-ui", c.ExcludedApps);
        Assert.Equal(["00000409", "0000040D"], c.PreferredLayoutIDs);
        Assert.False(c.BlockControlEnterEquivalents);
    }

    [Fact]
    public void APickedLanguageWithoutAChosenLayoutIsStillTheOneConvertedInto()
    {
        var s = new SettingsStore();
        s.PreferredA = "00000409";
        s.OtherLanguages = ["he"];
        // Windows has Hebrew under another layout id, and Russian too, which wasn't picked.
        var c = s.EngineConfig(["00000419", "0002040D"]);
        Assert.Equal(["00000409", "0002040D"], c.PreferredLayoutIDs);
        var engine = new TypingEngine(new Detector()) { Config = c, Active = true };
        var edits = new List<EngineEdit>();
        engine.Edit += edits.Add;
        engine.Typed("ghbdtn akuo ", "00000409");
        Assert.Equal("שלום ", Assert.Single(edits).Type);
    }

    [Fact]
    public void UsageIsRecordedInTheLedgerAndKeptInSettings()
    {
        var usage = new UsageStore(new SettingsStore());
        usage.Record(LlmProvider.OpenAI, new LlmUsage("m1", 10, 5, null));
        var again = new UsageStore(new SettingsStore());
        Assert.Equal(1, again.AllTime.Requests);
        Assert.Equal(15, again.ThisMonth.Tokens);
        Assert.Equal(["OpenAI · m1"], again.ByModel.Keys);
    }

    [Fact]
    public void TranslationPutsEnglishFirstOnce()
    {
        var s = new SettingsStore();
        s.OtherLanguages = ["he", "en", "ru"];
        Assert.Equal(["en", "he", "ru"], TranslateService.ChosenLanguages(s));
    }
}

public class TextTests
{
    [Theory]
    [InlineData("%@ → %@", "a → b")]
    [InlineData("%2$@ of %1$@", "b of a")]
    [InlineData("100%% {x} %@", "100% {x} a")]
    public void FormatPlaceholdersBecomeArguments(string format, string expected) =>
        Assert.Equal(expected, L.F("test.none", format, "a", "b"));

    [Fact]
    public void TheAlertIsAWaveFile()
    {
        byte[] wav = AlertSound.Make(0.5);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
        Assert.Equal(44100, BitConverter.ToInt32(wav, 24));
        Assert.Equal(wav.Length - 44, BitConverter.ToInt32(wav, 40));
    }
}

public class LlmTextTests
{
    [Theory]
    [InlineData(LlmErrorKind.Network, 0, "timed out", "Couldn't reach OpenAI: timed out")]
    [InlineData(LlmErrorKind.AuthFailed, 401, "", "OpenAI rejected the API key. Check it in Settings › AI Service.")]
    [InlineData(LlmErrorKind.ModelUnavailable, 404, "Pick another.", "OpenAI doesn't know the model “m9”. Pick another.")]
    [InlineData(LlmErrorKind.Overloaded, 429, "", "OpenAI is busy or rate-limited (429). Try again in a moment.")]
    [InlineData(LlmErrorKind.BadAddress, 0, "ftp://x", "Invalid server address: ftp://x")]
    [InlineData(LlmErrorKind.Other, 500, "server error", "OpenAI (500): server error")]
    public void ErrorsReadAsTheirKind(LlmErrorKind kind, int status, string detail, string expected)
    {
        var error = new LlmException(kind, "m9", status, detail);
        Assert.Equal(expected, LlmText.Describe(error, LlmProvider.OpenAI));
        Assert.Equal(status != 0 ? $"{kind} ({status})" : $"{kind}", LlmText.LogLine(error));
    }
}
