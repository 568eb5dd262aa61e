/*
 * Drives a TypingEngine backed by the real Detector through typed sequences, then checks what it
 * edits, announces, counts and blocks. The constructor wires every engine event into the recorder
 * lists. Start must run before any typing, because it sets the config, activates the engine and
 * focuses an app. Assertions then read the recorded edits and notices, LastCorrection, the
 * counters and the engine's Snapshot.
 */
using LayoutFix.Core;

namespace LayoutFix.Tests;

/// <summary>Typed sequences through the engine and the real detector.</summary>
public class EngineTests
{
    /// <summary>
    /// Layout ids passed with each Typed call; Start lists both as preferred, so only these two
    /// languages are converted into.
    /// </summary>
    private const string En = "00000409", He = "0000040D";
    private readonly TypingEngine engine = new(new Detector());
    /// <summary>
    /// Every Noticed event in arrival order; Last reads the newest, so checks against Last only say
    /// what the most recent notice was.
    /// </summary>
    private readonly List<(Notice Notice, string? Layout, bool Fresh)> notices = [];
    private readonly List<EngineEdit> edits = [];
    private readonly List<(string Word, string Language)> kept = [];
    /// <summary>
    /// Sum of WordsFixed counts; a correction only adds here once Verified accepts it, never at the
    /// moment it is typed.
    /// </summary>
    private int fixedWords;

    public EngineTests()
    {
        engine.Noticed += (n, l, f) => notices.Add((n, l, f));
        engine.Edit += edits.Add;
        engine.WordsFixed += n => fixedWords += n;
        engine.WordKept += (w, l) => kept.Add((w, l));
    }

    /// <summary>
    /// Replaces the whole EngineConfig, so each test names only what differs; EnterProtection is
    /// always on, and the excluded set ignores case.
    /// </summary>
    private void Start(CorrectionMode mode = CorrectionMode.AutoCorrect, bool blockModified = false,
        bool trust = false, bool caps = false, string app = "notepad.exe", params string[] excluded)
    {
        engine.Config = new EngineConfig
        {
            CorrectionMode = mode, EnterProtection = true, BlockModifiedEnter = blockModified,
            TrustUntrackedVerification = trust, FixCapitalization = caps, PreferredLayoutIDs = [En, He],
            ExcludedApps = new(excluded, StringComparer.OrdinalIgnoreCase),
        };
        engine.Active = true;
        // Focuses a non-password field; tests needing a secure field call Focus again afterwards.
        engine.Focus(app, password: false);
    }

    private Notice Last => notices[^1].Notice;

    [Fact]
    public void WrongLayoutWordIsCorrectedAndCounted()
    {
        Start();
        // The trailing space ends the word, which triggers the correction; the edit replaces all 5
        // typed characters, the space included.
        engine.Typed("akuo ", En);

        Assert.Equal(new EngineEdit(5, "שלום ", null, "שלום"), Assert.Single(edits));
        Assert.Equal((new Notice.Corrected("akuo", "שלום", 1, false, false), He, true), Assert.Single(notices));
        Assert.Equal(("akuo", "שלום"), engine.LastCorrection);
        // Enter is held while the correction is read back, and goes through once it is confirmed.
        Assert.True(engine.Enter(Modifiers.None));
        Assert.Equal(new Notice.EnterBlocked(BlockReason.Verifying, "akuo", "שלום"), Last);
        engine.Verified(true);
        Assert.Equal(1, fixedWords);
        // After confirmation the same Enter is no longer held, and the word drops out of Suspects.
        Assert.False(engine.Enter(Modifiers.None));
        Assert.Empty(engine.Snapshot.Suspects);
    }

    [Fact]
    public void OnlyTheChosenLanguagesAreConvertedInto()
    {
        Start();
        // No edit: as the test name says, this word's conversion lands outside the preferred
        // languages.
        engine.Typed("ghbdtn ", En);
        Assert.Empty(edits);
        // Windows' Hebrew (Standard) layout has an id of its own; what it types is still Hebrew.
        engine.Typed("יקךךם ", "0002040D");
        Assert.Equal("hello ", Assert.Single(edits).Type);
    }

    [Fact]
    public void APasswordIsRetypedOnlyByTheShortcut()
    {
        Start(caps: true);
        engine.Focus("notepad.exe", password: true);
        // In a password field nothing is rewritten, even with capital fixing on; the word is only
        // reported as unresolved.
        engine.Typed("akuo! tHIS ", En);
        Assert.Empty(edits);
        Assert.Equal(new Notice.Unresolved("akuo", "שלום", false), Last);

        // Enter is not held in a secure field; the notice instead records that the mistake went
        // out unguarded.
        Assert.False(engine.Enter(Modifiers.None));
        Assert.Equal(new Notice.UnprotectedMistake(UnavailableReason.SecureField, "akuo", "שלום"), Last);
        // Typed again with punctuation attached; the shortcut converts the word but keeps the '!',
        // replacing all 5 characters.
        engine.Typed("akuo!", En);
        engine.CorrectionShortcut();
        Assert.Equal(new EngineEdit(5, "שלום!", He, "שלום"), Assert.Single(edits));
    }

    [Fact]
    public void AlertAndConfirmHoldsEnterUntilKept()
    {
        Start(CorrectionMode.AlertAndConfirm);
        // With no trailing space the word is still open when Enter arrives, and Enter alone is
        // enough to flag it.
        engine.Typed("akuo", En);

        Assert.True(engine.Enter(Modifiers.None));
        Assert.Empty(edits);
        Assert.Equal(new Notice.EnterBlocked(BlockReason.Flagged, "akuo", "שלום"), Last);
        Assert.True(engine.Snapshot.EnterBlocked);

        // Keeping records the word under its typed language and lifts the block, so the next Enter
        // is sent; a second keep finds nothing.
        engine.KeepShortcut();
        Assert.Equal(new Notice.Kept(1), Last);
        Assert.Equal(("akuo", "en"), Assert.Single(kept));
        Assert.False(engine.Snapshot.EnterBlocked);
        Assert.False(engine.Enter(Modifiers.None));
        Assert.Equal("Sent", engine.Snapshot.LastEnterDecision);
        engine.KeepShortcut();
        Assert.Equal(new Notice.NothingToKeep(), Last);
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public void ModifiedEnterIsHeldOnlyWhenBlockModifiedEnterIsOn(bool blockModified, bool swallowed)
    {
        Start(CorrectionMode.AlertAndConfirm, blockModified);
        engine.Typed("akuo ", En);
        Assert.Equal(new Notice.Unresolved("akuo", "שלום", true), Last);

        // Shift+Enter is held only with BlockModifiedEnter on; otherwise it passes, and the notice
        // gives the modified Enter as the reason it was unguarded.
        Assert.Equal(swallowed, engine.Enter(Modifiers.Shift));
        Assert.Equal(swallowed
            ? new Notice.EnterBlocked(BlockReason.Flagged, "akuo", "שלום")
            : new Notice.UnprotectedMistake(UnavailableReason.ModifiedEnter, "akuo", "שלום"), Last);
        // An Enter that went through sent the text, so nothing is left to hold.
        Assert.Equal(swallowed, engine.Snapshot.EnterBlocked);
    }

    [Fact]
    public void ExcludedAppIsLeftAlone()
    {
        // The case differs on purpose: the exclusion set ignores case, so the app still matches,
        // and neither Enter nor the shortcut produces a notice or edit.
        Start(CorrectionMode.AlertAndConfirm, app: "Notepad.exe", excluded: "notepad.exe");
        engine.Typed("akuo ", En);

        Assert.False(engine.Enter(Modifiers.None));
        engine.CorrectionShortcut();
        Assert.Empty(notices);
        Assert.Empty(edits);
    }

    [Fact]
    public void BackspaceRemovesFlaggedWordAndRetypingCountsAsFixed()
    {
        Start(CorrectionMode.AlertAndConfirm);
        engine.Typed("akuo ", En);
        // The first backspace only removes the space, so the word stays flagged; the second
        // removes the flag.
        engine.Backspace();
        Assert.True(engine.Snapshot.EnterBlocked);

        engine.Backspace();
        Assert.Equal(new Notice.Removed(), Last);
        Assert.False(engine.Snapshot.EnterBlocked);

        // Removing the last three letters and typing the word in Hebrew resolves the same suspect
        // by hand instead of adding a new one.
        for (int i = 0; i < 3; i++) engine.Backspace();
        engine.Typed("שלום ", He);
        Assert.Equal(new Notice.FixedByUser(), Last);
        Assert.Equal(SuspectStateKind.ManuallyResolved, Assert.Single(engine.Snapshot.Suspects).State.Kind);
    }

    [Theory]
    [InlineData("tHIS", "This")]
    [InlineData("HEllo", "Hello")]
    public void CapitalsAreFixed(string typed, string expected)
    {
        Start(caps: true);
        engine.Typed(typed + " ", En);

        // Capital fixing alone does not switch layout, so the layout slot is null and DidSwitch is
        // false; for example, "tHIS " replaces 5 characters.
        Assert.Equal(new EngineEdit(typed.Length + 1, expected + " ", null, expected), Assert.Single(edits));
        var c = Assert.IsType<Notice.Corrected>(Last);
        Assert.Equal((typed, expected, false), (c.Original, c.Converted, c.DidSwitch));
    }

    /// <summary>
    /// A null result means the correction could not be read back, and it is accepted only with
    /// trust on; an explicit false always fails and leaves Enter held.
    /// </summary>
    [Theory]
    [InlineData(null, true, false)]
    [InlineData(null, false, true)]
    [InlineData(false, true, true)]
    public void UnreadableCorrectionIsAcceptedOnlyWhenTrusted(bool? present, bool trust, bool failed)
    {
        Start(trust: trust);
        engine.Typed("akuo ", En);
        engine.Verified(present);

        Assert.Equal(failed ? 0 : 1, fixedWords);
        Assert.Equal(failed, Last is Notice.CorrectionFailed { Original: "akuo" });
        Assert.Equal(failed, engine.Enter(Modifiers.None));
    }
}
