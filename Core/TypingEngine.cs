using System.Globalization;
using System.Text;

namespace LayoutFix.Core;

/// <summary>An edit for the controller to make in the focused field: delete <see cref="Delete"/>
/// characters before the caret, type <see cref="Type"/>, then switch the keyboard to the layout id
/// <see cref="SwitchTo"/>. When <see cref="Verify"/> is set, the field is read back for that text and
/// the result handed to <see cref="TypingEngine.Verified"/>.</summary>
public sealed record EngineEdit(int Delete, string Type, string? SwitchTo, string? Verify);

/// <summary>Where a flagged or corrected word stands.</summary>
public enum SuspectStateKind { Suggested, Unresolved, Correcting, Corrected, Kept, Removed, ManuallyResolved }

/// <summary>The state of a <see cref="Suspect"/>.</summary>
public readonly record struct SuspectState(SuspectStateKind Kind);

/// <summary>A word of the current field that the engine flagged or corrected, with the layout ids it
/// was typed in and converts to. Detached: its place in the field is no longer known.</summary>
public sealed record Suspect(string Original, string Converted, string FromLayoutId, string ToLayoutId, bool Detached, SuspectState State);

/// <summary>A copy of what the engine sees, for the inspector and the tray.</summary>
public sealed record EngineSnapshot(
    bool EnterBlocked, bool ProtectionAvailable, string? AppName, string? LastEnterDecision,
    string PendingWord, Detection? LastDetection, IReadOnlyList<Suspect> Suspects);

/// <summary>
/// Follows what is typed in the focused field, word by word: corrects or flags words typed in the
/// wrong layout, holds Enter while a flagged word stands, and answers the correction and keep
/// shortcuts. Plain logic: the controller feeds it keys and carries out what its events ask.
/// </summary>
public sealed class TypingEngine(Detector detector)
{
    private sealed class Flag(int start, string original, string converted, KeyboardLayout from, KeyboardLayout to, SuspectStateKind kind)
    {
        public int Start = start;
        public readonly string Original = original, Converted = converted;
        public readonly KeyboardLayout From = from, To = to;
        public SuspectStateKind Kind = kind;
        public bool Detached;
        public int End => Start + Original.Length;
        public bool Flagged => Kind is SuspectStateKind.Suggested or SuspectStateKind.Unresolved;
    }

    private EngineConfig config = new();
    private bool active;
    private string? app;
    private bool password;
    // The text typed before the caret since the field got focus (or since the caret moved): the
    // suspects' positions count from its start, and a correction retypes the end of it.
    private readonly StringBuilder text = new();
    private int wordStart;
    private KeyboardLayout? wordLayout;
    private string? layoutId;
    private readonly List<Flag> suspects = [];
    // The flagged word the user last backspaced through, so that retyping it counts as their fix.
    private Flag? removed;
    // The direction of the word before, when it was corrected automatically.
    private (string, string)? streak;
    // The layout of the mistake that last alerted: later mistakes from it stay quiet.
    private string? incidentFrom;
    private string? lastEnter;
    private Detection? lastDetection;

    /// <summary>A notice to show, the converted word's layout id, and whether it starts a new
    /// incident (the alert sound plays once per incident).</summary>
    public event Action<Notice, string?, bool>? Noticed;
    /// <summary>An edit to make in the focused field.</summary>
    public event Action<EngineEdit>? Edit;
    /// <summary>Words whose correction was applied.</summary>
    public event Action<int>? WordsFixed;
    /// <summary>A word kept as typed, with its language code.</summary>
    public event Action<string, string>? WordKept;
    /// <summary>The snapshot changed.</summary>
    public event Action? Changed;

    /// <summary>The settings; a change of settings hands in a new one.</summary>
    public EngineConfig Config
    {
        get => config;
        set { config = value; detector.MainLanguage = value.MainLanguage; Reset(); }
    }

    /// <summary>Off while paused, unlicensed or without the keyboard hook: nothing runs then.</summary>
    public bool Active
    {
        get => active;
        set { active = value; Reset(); }
    }

    /// <summary>The last correction made, for reporting it as wrong.</summary>
    public (string Original, string Converted)? LastCorrection { get; private set; }

    private bool Running => active && config.Enabled && !(app != null && config.ExcludedApps.Contains(app));

    /// <summary>What the engine sees now.</summary>
    public EngineSnapshot Snapshot
    {
        get
        {
            bool available = Running && Unprotected(Modifiers.None) == null;
            return new(available && suspects.Any(Blocks), available, app, lastEnter,
                text.ToString(wordStart, text.Length - wordStart), lastDetection,
                suspects.Select(f => new Suspect(f.Original, f.Converted, f.From.Id, f.To.Id, f.Detached, new(f.Kind))).ToList());
        }
    }

    /// <summary>Another field got focus (app: its exe name): what was typed before is left behind.</summary>
    public void Focus(string? app, bool password)
    {
        this.app = app;
        this.password = password;
        ClearField();
        incidentFrom = null;
        Changed?.Invoke();
    }

    /// <summary>Characters typed in the foreground layout (a Windows layout id).</summary>
    public void Typed(string typed, string layoutId)
    {
        if (!Running) return;
        // Switching layouts ends the incident: the next mistake alerts again.
        if (layoutId != this.layoutId) incidentFrom = null;
        this.layoutId = layoutId;
        var layout = detector.Registry.ById(layoutId);
        foreach (char c in typed)
        {
            text.Append(c);
            if (IsWordChar(c, layout)) wordLayout = layout;
            else EndWord(c.ToString(), enter: false, hold: false);
        }
        Changed?.Invoke();
    }

    /// <summary>Backspace: deleting into a flagged word removes it.</summary>
    public void Backspace()
    {
        if (!Running || text.Length == 0) return;
        text.Length--;
        wordStart = Math.Min(wordStart, text.Length);
        foreach (var f in suspects.Where(f => f.Flagged && !f.Detached && f.End > text.Length))
        {
            f.Kind = SuspectStateKind.Removed;
            removed = f;
            // What is left of the word is the word being typed again.
            wordStart = Math.Min(wordStart, f.Start);
            wordLayout = f.From;
            Notify(new Notice.Removed(), null, null);
        }
        Changed?.Invoke();
    }

    /// <summary>The caret moved by arrows, Home/End or a click: the text before it is unknown now.</summary>
    public void CaretMoved()
    {
        text.Clear();
        wordStart = 0;
        removed = null;
        streak = null;
        foreach (var f in suspects.Where(f => f.Flagged || f.Kind == SuspectStateKind.Correcting)) f.Detached = true;
        Changed?.Invoke();
    }

    /// <summary>The program itself is about to change the field: the word and suspects are dropped.</summary>
    public void ExternalEdit()
    {
        ClearField();
        Changed?.Invoke();
    }

    /// <summary>Enter with the modifiers held; true = swallow it.</summary>
    public bool Enter(Modifiers modifiers) => OnEnter(modifiers);

    /// <summary>Ctrl+M or Ctrl+J, which terminals take as Enter; true = swallow it.</summary>
    public bool ControlEnter() => config.BlockControlEnterEquivalents && OnEnter(Modifiers.None);

    /// <summary>The correction shortcut: corrects the newest flagged word, else converts the word
    /// being typed, else switches the keyboard to the other language.</summary>
    public void CorrectionShortcut()
    {
        if (!Running) return;
        bool pending = wordStart < text.Length;
        if (suspects.LastOrDefault(f => f.Flagged) is { } f)
        {
            // Only the last thing typed can be retyped: the word, and the separator that ended it.
            if (f.Detached || pending || text.Length - f.End > 1) Notify(new Notice.CannotCorrectHere(), null, null);
            else Correct(f, text.ToString(f.End, text.Length - f.End), viaEnter: false, doSwitch: true, null);
        }
        else if (pending && wordLayout != null && text.ToString(wordStart, text.Length - wordStart) is var word
                 && Best(word, wordLayout) is { } d)
        {
            var w = new Flag(wordStart, word, d.Converted, d.From, d.To, SuspectStateKind.Unresolved);
            suspects.Add(w);
            Correct(w, "", viaEnter: false, doSwitch: true, null);
        }
        else
        {
            var current = layoutId == null ? null : detector.Registry.ById(layoutId);
            var other = config.PreferredLayoutIDs.Select(detector.Registry.ById).OfType<KeyboardLayout>()
                .FirstOrDefault(l => l.Language != current?.Language);
            if (other == null) return;
            layoutId = other.Id;
            Edit?.Invoke(new EngineEdit(0, "", other.Id, null));
            Notify(new Notice.Switched(), other.Id, null);
        }
        Changed?.Invoke();
    }

    /// <summary>The keep shortcut: every flagged word in the field is kept as typed.</summary>
    public void KeepShortcut()
    {
        if (!Running) return;
        var flagged = suspects.Where(f => f.Flagged).ToList();
        foreach (var f in flagged)
        {
            f.Kind = SuspectStateKind.Kept;
            WordKept?.Invoke(f.Original, f.From.Language);
        }
        Notify(flagged.Count == 0 ? new Notice.NothingToKeep() : new Notice.Kept(flagged.Count), null, null);
        Changed?.Invoke();
    }

    /// <summary>The read-back of the oldest correction being checked: true = its text is in the
    /// field, false = it isn't, null = the field couldn't be read.</summary>
    public void Verified(bool? present)
    {
        if (suspects.FirstOrDefault(f => f.Kind == SuspectStateKind.Correcting) is not { } f) return;
        if (present == true || present == null && config.TrustUntrackedVerification)
        {
            f.Kind = SuspectStateKind.Corrected;
            WordsFixed?.Invoke(1);
        }
        else
        {
            // What the field holds now is unknown, so the word can't be retyped from here.
            f.Kind = SuspectStateKind.Unresolved;
            f.Detached = true;
            Notify(new Notice.CorrectionFailed(f.Original), f.To.Id, null);
        }
        Changed?.Invoke();
    }

    private bool OnEnter(Modifiers modifiers)
    {
        if (!Running) return false;
        var off = Unprotected(modifiers);
        // The word Enter ends is checked before Enter reaches the app; it is corrected only when
        // this Enter can be held, since the edit would otherwise land after the text was sent.
        bool held = EndWord("", enter: true, hold: off == null);
        var blocking = suspects.Where(Blocks).ToList();
        if (held) lastEnter = "Held: word corrected";
        else if (blocking.Count == 0) lastEnter = Sent("Sent");
        else if (off is { } why)
        {
            if (blocking.LastOrDefault(f => f.Flagged) is { } m)
                Notify(new Notice.UnprotectedMistake(why, m.Original, m.Converted), m.To.Id, m.From);
            lastEnter = Sent("Sent: protection off (" + why + ")");
        }
        else
        {
            var f = blocking.Find(f => f.Kind == SuspectStateKind.Correcting) ?? blocking[^1];
            var reason = f.Kind == SuspectStateKind.Correcting ? BlockReason.Verifying
                : f.Detached ? BlockReason.Detached : BlockReason.Flagged;
            // A correction being checked is no new mistake, so it doesn't alert.
            Notify(new Notice.EnterBlocked(reason, f.Original, f.Converted), f.To.Id, reason == BlockReason.Verifying ? null : f.From);
            lastEnter = "Blocked: " + reason switch
            {
                BlockReason.Verifying => "verifying correction",
                BlockReason.Detached => "flagged word, position unknown",
                _ => "unresolved word",
            };
            held = true;
        }
        Changed?.Invoke();
        return held;
    }

    /// <summary>Enter went through: the text was sent, so its suspects end.</summary>
    private string Sent(string decision)
    {
        ClearField();
        return decision;
    }

    /// <summary>The word before the separator just added (empty for Enter) has ended; true when it
    /// was corrected and the Enter that ended it is held.</summary>
    private bool EndWord(string sep, bool enter, bool hold)
    {
        int start = wordStart;
        // In a password field a mistake is only told of: the engine never retypes it on its own there.
        bool held = Check(start, text.ToString(start, text.Length - start - sep.Length), sep, enter, !password && (!enter || hold));
        wordStart = text.Length;
        return held;
    }

    private bool Check(int start, string word, string sep, bool enter, bool canEdit)
    {
        var layout = wordLayout;
        if (word.Length == 0 || layout == null) return false;
        if (removed is { } r && r.Start == start)
        {
            removed = null;
            if (layout.Language == r.To.Language)
            {
                r.Kind = SuspectStateKind.ManuallyResolved;
                streak = null;
                Notify(new Notice.FixedByUser(), layout.Id, null);
                return false;
            }
        }
        var d = Best(word, layout);
        lastDetection = d ?? lastDetection;
        if (d is { Confidence: Confidence.High or Confidence.Moderate })
        {
            bool high = d.Confidence == Confidence.High;
            bool auto = config.CorrectionMode == CorrectionMode.AutoCorrect && (high || config.AutoCorrectSuggestions);
            var f = new Flag(start, word, d.Converted, d.From, d.To, high || auto ? SuspectStateKind.Unresolved : SuspectStateKind.Suggested);
            suspects.Add(f);
            var direction = (d.From.Id, d.To.Id);
            if (auto && canEdit)
            {
                bool doSwitch = config.AutoSwitchAfterCorrection || config.AutoLanguageSwitch && streak == direction;
                streak = direction;
                Correct(f, sep, enter, doSwitch, d.From);
                return enter;
            }
            streak = null;
            // A word that Enter ended is told of by Enter's own notice.
            if (!enter)
                Notify(f.Kind == SuspectStateKind.Unresolved
                    ? new Notice.Unresolved(word, d.Converted, Unprotected(Modifiers.None) == null)
                    : new Notice.Suggestion(word, d.Converted), d.To.Id, d.From);
            return false;
        }
        streak = null;
        if (config.FixCapitalization && canEdit && FixCaps(word) is { } fixedCaps)
        {
            var f = new Flag(start, word, fixedCaps, layout, layout, SuspectStateKind.Unresolved);
            suspects.Add(f);
            Correct(f, sep, enter, doSwitch: false, null);
            return enter;
        }
        return false;
    }

    /// <summary>Retypes a word (and what followed it) converted, and checks it in the field.</summary>
    private void Correct(Flag f, string after, bool viaEnter, bool doSwitch, KeyboardLayout? from)
    {
        f.Kind = SuspectStateKind.Correcting;
        // The word and what followed it are the end of the text, so nothing after them moves.
        text.Remove(f.Start, f.Original.Length).Insert(f.Start, f.Converted);
        wordStart = text.Length;
        string? to = doSwitch ? f.To.Id : null;
        if (to != null) layoutId = to;
        Edit?.Invoke(new EngineEdit(f.Original.Length + after.Length, f.Converted + after, to, f.Converted));
        LastCorrection = (f.Original, f.Converted);
        Notify(new Notice.Corrected(f.Original, f.Converted, 1, viaEnter, to != null), f.To.Id, from);
    }

    /// <summary>tHIS → This (Caps Lock left on) and HEllo → Hello (two leading capitals), else null.</summary>
    private static string? FixCaps(string w)
    {
        if (w.Length < 3 || !w.All(char.IsLetter)) return null;
        bool capsLock = char.IsLower(w[0]) && w.Skip(1).All(char.IsUpper);
        bool twoCaps = char.IsUpper(w[0]) && char.IsUpper(w[1]) && w.Skip(2).All(char.IsLower);
        return capsLock || twoCaps ? char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant() : null;
    }

    private Detection? Best(string word, KeyboardLayout layout)
    {
        // LayoutFix works with English and the language the user picked: once layouts are chosen,
        // only their languages are converted into.
        var chosen = config.PreferredLayoutIDs.Select(detector.Registry.ById).OfType<KeyboardLayout>().Select(l => l.Language).ToHashSet();
        return detector.Analyze(word, layout, config.Sensitivity, config.PreferredLayoutIDs)
            .Where(a => chosen.Count == 0 || chosen.Contains(a.Target.Language))
            .Select(a => a.Detection).FirstOrDefault(d => d != null);
    }

    /// <summary>Letters, digits and marks belong to a word; so does punctuation whose key types a
    /// letter in another language's layout (the user's chosen ones, when they include one).</summary>
    private bool IsWordChar(char c, KeyboardLayout? layout)
    {
        if (char.IsLetterOrDigit(c) || char.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) return true;
        if (char.IsWhiteSpace(c) || layout == null) return false;
        var others = detector.Registry.All.Where(l => l.Language != layout.Language).ToList();
        var chosen = others.Where(l => config.PreferredLayoutIDs.Contains(l.Id)).ToList();
        foreach (var (code, (plain, shifted)) in layout.Keys)
            if (plain == c || shifted == c)
                foreach (var o in chosen.Count > 0 ? chosen : others)
                    if (o.Keys.TryGetValue(code, out var k) && char.IsLetter(plain == c ? k.Base : k.Shifted)) return true;
        return false;
    }

    private bool Blocks(Flag f) =>
        f.Kind is SuspectStateKind.Unresolved or SuspectStateKind.Correcting
        || f.Kind == SuspectStateKind.Suggested && config.BlockEnterOnSuggestions;

    /// <summary>Why Enter can't be held here, or null when it can.</summary>
    private UnavailableReason? Unprotected(Modifiers modifiers) =>
        !config.EnterProtection ? UnavailableReason.Global
        : app != null && config.EnterProtectionDisabledApps.Contains(app) ? UnavailableReason.App
        : password ? UnavailableReason.SecureField
        : modifiers != Modifiers.None && !config.BlockModifiedEnter ? UnavailableReason.ModifiedEnter
        : null;

    private void Notify(Notice notice, string? layoutId, KeyboardLayout? from)
    {
        bool fresh = from != null && from.Id != incidentFrom;
        if (from != null) incidentFrom = from.Id;
        Noticed?.Invoke(notice, layoutId, fresh);
    }

    /// <summary>Settings or the on/off state changed: a field left while not running holds nothing.</summary>
    private void Reset()
    {
        if (!Running) ClearField();
        Changed?.Invoke();
    }

    private void ClearField()
    {
        text.Clear();
        wordStart = 0;
        wordLayout = null;
        suspects.Clear();
        removed = null;
        streak = null;
    }
}
