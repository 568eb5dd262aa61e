using LayoutFix.Core;
using LayoutFix.Windows;

namespace LayoutFix.App;

/// <summary>
/// Translate whatever is selected in the focused text, replacing it in place.
///
/// Pressing again moves to the next language, and each translation works from
/// the original text, not from what was produced, so repeats never accumulate
/// a second lossy pass.
///
/// A cycle that ends on the source shows the <b>original</b>.
///
/// A read-only selection has nothing to replace, so that path copies the
/// result instead of pasting it.
/// </summary>
internal sealed class TranslateService
{
    enum Target { Selection, Clipboard }

    readonly AppController app;
    readonly AccessibilityService ax;
    /// <summary>
    /// Results are keyed by language code and belong to the current cycle only. A new cycle clears
    /// them.
    /// </summary>
    readonly Dictionary<string, string> cache = [];
    readonly TranslationPanel panel = new();
    /// <summary>
    /// This flag is set only after the early checks pass. Those early returns therefore leave it
    /// false, and the finally block always resets it.
    /// </summary>
    bool running;

    /// <summary>The cycle still going: pressing again moves it to the next language.</summary>
    Core.TranslationCycle? cycle;
    /// <summary>
    /// Half of long.MinValue keeps TickCount64 minus cycleAt from overflowing while still being far
    /// past the 10-minute window.
    /// </summary>
    long cycleAt = long.MinValue / 2;

    public TranslateService(AppController app, AccessibilityService ax)
    {
        this.app = app;
        this.ax = ax;
    }

    /// <summary>
    /// The active languages with English first, so the source never depends on
    /// the user having ordered it sensibly in settings.
    /// </summary>
    public static List<string> ChosenLanguages(SettingsStore settings)
        => Enumerable.Concat(["en"], settings.OtherLanguages.Where(l => l != "en")).ToList();

    public async void Run()
    {
        var settings = app.Settings;
        if (!settings.TranslateEnabled) return;
        if (running)
        {
            app.ShowInfo(L.T("tr.busy", "Already translating…"));
            return;
        }

        var provider = settings.ImproveProvider;
        var key = ApiKeyStore.Key(provider);
        // Providers that need no key pass this check even with an empty key.
        if (LlmProviders.NeedsKey(provider) && string.IsNullOrEmpty(key))
        {
            app.ShowUnavailable(L.T("tr.noKey", "Translate needs an AI service"),
                L.F("imp.noKeyDetailWin", "Add your %@ key in Settings › AI Service.", LlmText.Title(provider)));
            app.ShowSettings(Ui.SettingsPage.AiService);
            return;
        }

        var pid = TextActions.ForegroundPid();
        // With no foreground process there is nothing to read or paste into.
        if (pid == 0) return;
        // The flag is set before the first await, so a press that arrives while this one is
        // suspended sees it.
        running = true;
        try
        {
            app.ShowWorking(L.T("tr.reading", "Translating…"), LlmText.Title(provider));
            var captured = await Capture();
            if (captured is null)
            {
                Diag.Log("translate: no selected or copied text");
                app.ShowUnavailable(L.T("tr.nothing", "Nothing to translate"),
                    L.T("tr.nothingDetail", "Select or copy some text, then press the shortcut again."));
                return;
            }
            var (text, target) = captured.Value;

            // Another press of the same shortcut, soon after the last result,
            // on unchanged text, is the user asking to see another language.
            if (cycle is { } c && c.Continues(text) && Environment.TickCount64 - cycleAt < 600_000)
            {
                c.Advance();
                // The cycle is a value type: Advance changed the copy, so the copy is written
                // back.
                cycle = c;
            }
            else
            {
                cycle = new Core.TranslationCycle(TextActions.WithLineFeeds(text), ChosenLanguages(settings));
                // Cached results belong to the previous text and must not be reused.
                cache.Clear();
            }

            var cur = cycle!.Value;
            var language = cur.Target;
            // Coming back to the source language needs no request: the stored original is returned
            // as captured.
            if (cur.IsOriginal)
            {
                await Deliver(cur.Original, language, target, pid, original: true);
                return;
            }
            // Going round the cycle again reuses earlier results instead of sending the same text
            // again.
            if (cache.TryGetValue(language, out var hit))
            {
                await Deliver(hit, language, target, pid, original: false);
                return;
            }

            Diag.Log($"translate: {cur.Original.Length} characters → {language} via {LlmProviders.RawValue(provider)}");
            app.ShowWorking(L.F("tr.working", "Translating to %@…", L.Language(language)), LlmText.Title(provider));
            var (translated, usage) = await new LlmClient(provider, settings.ImproveModel(provider),
                settings.ImproveBaseUrl(provider), key,
                LlmPrompts.Translate(L.Language(language))).ImproveAsync(cur.Original);
            if (usage is not null) app.Usage.Record(provider, usage);
            // The result is stored before delivery, so a failed paste can still reuse it on the
            // next press.
            cache[language] = translated;
            await Deliver(translated, language, target, pid, original: false);
        }
        catch (Exception e)
        {
            Diag.Log("translate failed: " + LlmText.LogLine(e));
            app.ShowUnavailable(L.T("tr.failed", "Couldn't translate the text"), LlmText.Describe(e, provider));
        }
        finally { running = false; }
    }

    /// <summary>
    /// The selection, or failing that the clipboard. An editable field without
    /// a selection is not translated whole: that would be destructive. Text
    /// copied from a field whose selection is known to be empty can't be
    /// replaced in place, so it is treated as clipboard text.
    /// </summary>
    async Task<(string Text, Target Target)?> Capture()
    {
        var f = await ax.RunAsync(AccessibilityService.ReadField);
        // Password fields skip both the selection and copying, and fall through to the clipboard.
        if (f is not null && !f.Password)
        {
            if (!TextActions.Blank(f.Selection))
                return (f.Selection!, f.ReadOnly == true ? Target.Clipboard : Target.Selection);
            var copied = await TextActions.CopySelection();
            // If the field reported an empty selection, the copied text did not come from this
            // field and cannot be replaced in place.
            if (copied is not null) return (copied, f.SelectionKnown ? Target.Clipboard : Target.Selection);
        }
        else if (f is null)
        {
            var copied = await TextActions.CopySelection();
            // For an unreadable field, a successful copy is taken to mean there is a replaceable
            // selection.
            if (copied is not null) return (copied, Target.Selection);
        }

        var clip = TextActions.ClipboardText();
        if (!TextActions.Blank(clip)) return (clip!, Target.Clipboard);
        return null;
    }

    /// <summary>
    /// Replaces the selection while the app that held it is still in front;
    /// otherwise the result goes to the clipboard and the window.
    /// </summary>
    async Task Deliver(string text, string language, Target target, uint pid, bool original)
    {
        // The cycle is written back because it is a value type.
        if (cycle is { } c) { c.LastOutput = text; cycle = c; }
        // This timestamp starts the 10-minute window for the next press.
        cycleAt = Environment.TickCount64;
        var name = L.Language(language);
        var hint = cycle is { } cy
            ? L.F("tr.next", "Press %@ again for %@.", Hotkeys.Display(app.Settings.TranslateHotkey), NextLabel(cy))
            : "";
        var title = original
            ? L.F("tr.backTo", "Back to the original (%@)", name)
            : L.F("tr.done", "Translated to %@", name);

        // If another app came to the front, a paste would land in the wrong place, so the result
        // goes to the clipboard instead.
        if (target == Target.Selection && TextActions.ForegroundPid() == pid)
            await Paste(text, title, hint, language);
        else
            ToClipboard(text, title, hint, language);
    }

    async Task Paste(string text, string title, string hint, string language)
    {
        app.MarkExternalEdit();
        // The user's clipboard is saved up front. It is restored only once the paste is confirmed.
        var saved = TextActions.ClipboardText();
        // If the clipboard could not be set, pasting would insert its old contents.
        if (!TextActions.SetClipboard(text))
        {
            ShowInWindow(text, title, hint, language, copied: false);
            return;
        }
        // Shortcut modifiers still held down would combine with the injected paste keys.
        await TextActions.AfterModifiersReleased();
        TextInjector.Paste();

        var confirmed = await ax.RunAsync<bool?>(() =>
        {
            // Once the pasted text shows up, select it so the user sees what changed.
            var seen = AccessibilityService.WaitForText(text, 1600);
            if (seen == true) AccessibilityService.SelectBeforeCaret(text);
            return seen;
        }, null, 5000, 250);
        // Null means the field can't be read. The result stays on the clipboard, because the paste
        // can't be verified.
        if (confirmed is null)
        {
            Diag.Log("translate: pasted (field can't be read); also on the clipboard");
            app.ShowDone(title, hint);
        }
        else if (confirmed == true)
        {
            Diag.Log("translate: replaced via paste (confirmed)");
            TextActions.RestoreClipboard(saved, 300);
            app.ShowDone(title, hint);
        }
        else
        {
            Diag.Log("translate: paste not confirmed; shown in the window and left on the clipboard");
            // The result is left on the clipboard so the user can paste it by hand.
            ShowInWindow(text, title, hint, language, copied: true);
        }
    }

    void ToClipboard(string text, string title, string hint, string language)
    {
        // The window opens even when copying fails; the flag only changes the wording.
        var ok = TextActions.SetClipboard(text);
        if (ok) Diag.Log("translate: result on the clipboard");
        ShowInWindow(text, title, hint, language, copied: ok);
    }

    /// <summary>
    /// The result in a window the user can select, read and close, for when it
    /// couldn't be pasted in place.
    /// </summary>
    void ShowInWindow(string text, string title, string hint, string language, bool copied)
    {
        app.HideMessage();
        var detail = copied ? L.T("tr.copied", "Copied to the clipboard.") + " " + hint : hint;
        // Only Hebrew and Arabic are laid out right to left.
        panel.Show(text, title, detail, rightToLeft: language is "he" or "ar");
    }

    static string NextLabel(Core.TranslationCycle c)
        => c.Next == c.Source ? L.F("tr.nextOriginal", "the original (%@)", L.Language(c.Next)) : L.Language(c.Next);
}
