namespace LayoutFix.Core;

/// <summary>Why the engine swallowed an Enter.</summary>
public enum BlockReason
{
    /// <summary>A correction was just typed and is being read back.</summary>
    Verifying,
    /// <summary>A flagged word stands in the field, but where is no longer known.</summary>
    Detached,
    /// <summary>A flagged word stands right where it was typed.</summary>
    Flagged,
}

/// <summary>Why an Enter with a flagged word in the field was let through.</summary>
public enum UnavailableReason
{
    /// <summary>Enter protection is off for this app.</summary>
    App,
    /// <summary>Enter protection is turned off.</summary>
    Global,
    /// <summary>A password field.</summary>
    SecureField,
    /// <summary>Shift, Ctrl or Alt was held and modified Enter isn't blocked.</summary>
    ModifiedEnter,
}

/// <summary>What the engine tells the user; L.Hud words each kind.</summary>
public abstract record Notice
{
    /// <summary>A word was corrected; ViaEnter when the Enter that ended it was held, DidSwitch when
    /// the keyboard was switched with it.</summary>
    public sealed record Corrected(string Original, string Converted, int Count, bool ViaEnter, bool DidSwitch) : Notice;
    /// <summary>A likely mistake left as typed, for the correction shortcut.</summary>
    public sealed record Suggestion(string Original, string Converted) : Notice;
    /// <summary>A clear mistake waiting for the correction or keep shortcut.</summary>
    public sealed record Unresolved(string Original, string Converted, bool EnterProtected) : Notice;
    /// <summary>An Enter was swallowed.</summary>
    public sealed record EnterBlocked(BlockReason Reason, string Original, string Converted) : Notice;
    /// <summary>An Enter went through with a flagged word in the field.</summary>
    public sealed record UnprotectedMistake(UnavailableReason Reason, string Original, string Converted) : Notice;
    /// <summary>A flagged word is still in the field.</summary>
    public sealed record StillPresent(string Original) : Notice;
    /// <summary>The flagged words were kept as typed.</summary>
    public sealed record Kept(int Count) : Notice;
    /// <summary>A word will be left as typed from now on.</summary>
    public sealed record Learned(string Word) : Notice;
    /// <summary>A correction couldn't be confirmed in the field.</summary>
    public sealed record CorrectionFailed(string Original) : Notice;
    /// <summary>The flagged text can no longer be followed.</summary>
    public sealed record LostTrack : Notice;
    /// <summary>The user retyped a removed flagged word in the right layout.</summary>
    public sealed record FixedByUser : Notice;
    /// <summary>The user deleted a flagged word.</summary>
    public sealed record Removed : Notice;
    /// <summary>The user undid a correction.</summary>
    public sealed record CorrectionUndone : Notice;
    /// <summary>The correction shortcut switched the keyboard.</summary>
    public sealed record Switched : Notice;
    /// <summary>The keep shortcut found nothing flagged.</summary>
    public sealed record NothingToKeep : Notice;
    /// <summary>The flagged word can't be corrected by keystrokes from where the caret is.</summary>
    public sealed record CannotCorrectHere : Notice;
}
