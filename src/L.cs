/*
 * L looks up user-visible text by key and builds the notification text. T asks the Strings
 * resources for the current UI culture and falls back to the English passed in. F takes that text,
 * rewrites its printf-style placeholders into .NET format items with ToNet, then formats it with
 * the current culture. Hud matches each Notice kind to a headline and an optional detail line
 * built from T, F and Iso.
 */
using System.Globalization;
using System.Resources;
using LayoutFix.Core;

namespace LayoutFix.App;

/// <summary>
/// User-visible text. English is the source and is written in the code, so it
/// works with no language file installed. Translations are Strings.&lt;culture&gt;
/// resources and follow the system language.
/// </summary>
public static class L
{
    /// <summary>
    /// ResourceManager looks for a satellite resource set for the requested culture and walks up
    /// its parent cultures before it gives up on a key.
    /// </summary>
    static readonly ResourceManager resources = new(
        "LayoutFix.App.Localization.Strings", typeof(L).Assembly);

    /// <summary>
    /// English when the culture has no translation.
    /// </summary>
    public static string T(string key, string english)
    {
        // The catch has no filter, so any failure during lookup, such as a missing resource set,
        // yields the English text instead of an exception.
        try
        {
            // GetString returns null when neither the culture nor its fallbacks have the key,
            // which also gives the English text.
            return resources.GetString(key, CultureInfo.CurrentUICulture) ?? english;
        }
        catch
        {
            return english;
        }
    }

    /// <summary>
    /// Formatted text. The strings use printf-style placeholders (%@, %d, %2$@)
    /// and are converted to .NET's numbering here.
    /// </summary>
    public static string F(string key, string english, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, ToNet(T(key, english)), args);

    // "%@"/"%d" → ascending numbered fields; "%2$@" → that argument; "%%" → a
    // literal percent. Braces are escaped so they don't become format items.
    static string ToNet(string format)
    {
        // Trace: "%2$@ of %@ {x}" becomes "{1} of {0} {{x}}": the positional field maps to index
        // 1, and the unnumbered one takes index 0 from the counter.
        var sb = new System.Text.StringBuilder();
        // The counter only advances for unnumbered placeholders, so positional ones such as "%2$@"
        // never shift the numbering of the "%@" that follow.
        var next = 0;
        for (var i = 0; i < format.Length; i++)
        {
            var ch = format[i];
            if (ch == '{') { sb.Append("{{"); continue; }
            if (ch == '}') { sb.Append("}}"); continue; }
            // A '%' that is the last character cannot start a placeholder, so it is copied as is.
            if (ch != '%' || i + 1 >= format.Length) { sb.Append(ch); continue; }
            var j = i + 1;
            int? position = null;
            var digits = j;
            while (digits < format.Length && char.IsDigit(format[digits])) digits++;
            // Digits count as a position only when a '$' follows them. For "%5d" the digits end at
            // 'd', so position stays null and j still points at '5'. That matches neither rule
            // below, so '%' is copied and "5d" follows literally.
            if (digits > j && digits < format.Length && format[digits] == '$')
            {
                // Printf positions start at 1 and .NET items start at 0, so "%2$@" becomes item 1.
                position = int.Parse(format[j..digits]) - 1;
                j = digits + 1;
            }
            if (j < format.Length && (format[j] == '@' || format[j] == 'd'))
            {
                // Moving i to the conversion character lets the loop's increment skip past it.
                sb.Append('{').Append(position ?? next++).Append('}');
                i = j;
                continue;
            }
            // "%%" collapses to a single '%'. A percent sign has no special meaning in a .NET
            // format string, so it needs no escaping there.
            if (j < format.Length && format[j] == '%') { sb.Append('%'); i = j; continue; }
            // An unrecognised sequence keeps its '%', and the characters after it are handled
            // normally in the next iterations.
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Wrap a quoted word in left-to-right marks so it keeps its direction
    /// inside right-to-left text.
    /// </summary>
    public static string Iso(string s) => "\u200E" + s + "\u200E";

    /// <summary>"pt-BR" → "Portuguese (Brazil)". Falls back to the code itself
    /// for a name .NET doesn't know.</summary>
    public static string Language(string code)
    {
        // GetCultureInfo throws CultureNotFoundException for a name it does not know, and the
        // catch returns the code unchanged.
        try { return CultureInfo.GetCultureInfo(code).EnglishName; }
        catch { return code; }
    }

    /// <summary>
    /// These properties call T on every read rather than caching, so each read reflects the UI
    /// culture current at that moment.
    /// </summary>
    public static string StatusActive => T("status.active", "Active");
    public static string StatusPaused => T("status.paused", "Paused");
    public static string StatusNoHook => T("status.noHook", "Keyboard monitoring unavailable");
    public static string StatusEnterBlocked => T("status.enterBlocked", "Enter held in the current field");
    public static string StatusUnlicensed => T("status.unlicensed", "Trial ended — subscription needed");
    public static string MenuPause => T("menu.pause", "Pause LayoutFix");
    public static string MenuResume => T("menu.resume", "Resume LayoutFix");
    public static string MenuQuit => T("menu.quit", "Quit LayoutFix");
    public static string MenuLog => T("menu.log", "Open Diagnostics Log");

    // The correction key, then the keep key.
    public static string MenuShortcuts =>
        T("menu.shortcuts", "Correct / switch: %@   Keep unchanged: %@");

    /// <summary>
    /// Only the capital letters changed, so nothing needs choosing or switching —
    /// the message says what happened instead of asking again what is already done.
    /// </summary>
    public static bool IsCapitalizationFix(Notice.Corrected c) =>
        c.Original != c.Converted && string.Equals(c.Original, c.Converted, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The headline and detail line for a message. The detail names the keys
    /// the user is bound to, and says so when Enter protection is off.
    /// </summary>
    public static (string headline, string? detail) Hud(
        Notice n, string? layoutName, string correctionKey, string keepKey)
    {
        // Every message that names a layout uses this value, so a null name gives a generic phrase
        // rather than an empty gap.
        var layout = layoutName ?? T("hud.otherLayout", "the other layout");
        // Case order matters because C# takes the first matching case. The guarded Corrected case
        // must stay above the plain one, or capital-only fixes would get the ordinary correction
        // text.
        switch (n)
        {
            case Notice.Corrected c when IsCapitalizationFix(c):
                return (F("hud.fixedCaps", "Fixed capitals: %@ → %@", Iso(c.Original), Iso(c.Converted)), null);
            case Notice.Corrected c:
                // With several words the headline gives a count instead of a before/after pair; a
                // Count of 3 reads "Corrected to X (3 words)".
                var headline = c.Count > 1
                    ? F("hud.correctedMany", "Corrected to %@ (%d words)", layout, c.Count)
                    : F("hud.corrected", "Corrected to %@: %@ → %@", layout, Iso(c.Original), Iso(c.Converted));
                // The detail line is chosen in priority order: a held Enter first, then an actual
                // switch, otherwise a hint about the key that switches.
                if (c.ViaEnter)
                    return (headline, T("hud.enterHeld", "Enter was held so you can check it — press Enter again to send."));
                if (c.DidSwitch)
                    return (headline, F("hud.switchedTo", "Keyboard switched to %@.", layout));
                return (headline, F("hud.pressToSwitch", "Press %@ to switch to %@.", correctionKey, layout));
            case Notice.Suggestion s:
                return (F("hud.suggestion", "Did you mean %@? (%@)", Iso(s.Converted), layout),
                        F("hud.suggestionDetail", "%@ was typed. Press %@ to correct and switch.", Iso(s.Original), correctionKey));
            case Notice.Unresolved x:
                // EnterProtected picks between the detail that says Enter is blocked and the one
                // that warns protection is off.
                return (F("hud.unresolved", "Possible %@ text: %@ → %@", layout, Iso(x.Original), Iso(x.Converted)),
                        x.EnterProtected
                            ? F("hud.unresolvedDetail", "Enter is blocked. %@ corrects · %@ keeps it.", correctionKey, keepKey)
                            : F("hud.unresolvedNoProtect", "%@ corrects · %@ keeps it. Enter protection is off here.", correctionKey, keepKey));
            case Notice.EnterBlocked b:
                var blocked = T("hud.enterBlocked", "Enter blocked — possible layout mistake");
                // Verifying and Detached get their own details. Any other reason falls to the
                // default arm, which shows the before/after pair and both keys.
                return b.Reason switch
                {
                    BlockReason.Verifying => (blocked, T("hud.verifying", "Checking the correction… press Enter again in a moment.")),
                    BlockReason.Detached => (blocked, F("hud.detached", "%@ is still in this field. Fix it, or press %@ to keep it.", Iso(b.Original), keepKey)),
                    _ => (blocked, F("hud.blockedDetail", "%@ → %@. %@ corrects · %@ keeps it.", Iso(b.Original), Iso(b.Converted), correctionKey, keepKey)),
                };
            case Notice.UnprotectedMistake u:
                // Any reason not listed, including values added later, gets the modified-Enter
                // text.
                var why = u.Reason switch
                {
                    UnavailableReason.App => T("hud.why.app", "Enter protection is off for this app."),
                    UnavailableReason.Global => T("hud.why.global", "Enter protection is turned off."),
                    UnavailableReason.SecureField => T("hud.why.secure", "This is a password field, so Enter can't be protected."),
                    _ => T("hud.why.modified", "Modified Enter is allowed by your settings."),
                };
                return (F("hud.unprotected", "Possible layout mistake: %@ → %@", Iso(u.Original), Iso(u.Converted)), why);
            // LostTrack, FixedByUser, Removed, CorrectionUndone, NothingToKeep and
            // CannotCorrectHere use only their type to choose fixed text and ignore any data they
            // carry.
            case Notice.LostTrack _:
                return (T("hud.lostTrack", "Lost track of the flagged text"), T("hud.lostTrackDetail", "The field can't be checked here, so Enter protection was released. Please review before sending."));
            case Notice.StillPresent s:
                return (F("hud.stillPresent", "%@ still needs attention", Iso(s.Original)), F("hud.stillPresentDetail", "Enter stays blocked in this field. Fix it, or press %@ to keep it.", keepKey));
            case Notice.FixedByUser _:
                return (T("hud.fixed", "Looks fixed — Enter unblocked"), T("hud.freshEnter", "Press Enter to send."));
            case Notice.Removed _:
                return (T("hud.removed", "Flagged text removed — Enter unblocked"), null);
            // Kept uses a count line for more than one word, and both forms share the same "press
            // Enter" detail.
            case Notice.Kept k:
                return (k.Count > 1
                        ? F("hud.keptMany", "Kept %d words as typed", k.Count)
                        : T("hud.kept", "Kept as typed — Enter unblocked"),
                    T("hud.freshEnter", "Press Enter to send."));
            case Notice.CorrectionUndone _:
                return (T("hud.undone", "Correction undone — your text is kept"), null);
            case Notice.Learned l:
                // The Settings page title comes from SettingsWindow.PageTitle, so the message
                // names the page exactly as the window shows it.
                return (F("hud.learned", "LayoutFix will remember “%@”", Iso(l.Word)),
                        F("hud.learnedDetail", "It stays as you typed it from now on. You can remove it in Settings › %@.", Ui.SettingsWindow.PageTitle(Ui.SettingsPage.Words)));
            case Notice.CorrectionFailed f:
                return (F("hud.failed", "Couldn't confirm the correction of %@", Iso(f.Original)), F("hud.failedDetail", "Enter stays blocked. Fix it, or press %@ to keep it.", keepKey));
            case Notice.Switched _:
                return (F("hud.switched", "Keyboard: %@", layout), null);
            case Notice.NothingToKeep _:
                return (T("hud.nothingToKeep", "Nothing to keep"), null);
            case Notice.CannotCorrectHere _:
                return (T("hud.cannotCorrect", "Can't correct automatically here"), F("hud.cannotCorrectDetail", "The text position changed. Fix it by hand or press %@ to keep it.", keepKey));
            // A Notice subtype with no case here shows its type name as the headline instead of
            // throwing.
            default:
                return (n.GetType().Name, null);
        }
    }
}
