using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using LayoutFix.App.Ui;
using LayoutFix.Core;
using LayoutFix.Windows;

namespace LayoutFix.App;

/// <summary>How an improvement error reads to the user, and what goes in the log (never the text itself).</summary>
internal static class LlmText
{
    public static string Title(this LlmProvider p) => p switch
    {
        LlmProvider.Anthropic => "Claude (Anthropic)",
        LlmProvider.OpenAI => "OpenAI",
        LlmProvider.Gemini => "Google Gemini",
        LlmProvider.OpenRouter => "OpenRouter",
        _ => L.T("llm.custom", "Other (OpenAI-compatible)"),
    };

    /// <summary>Where the key comes from — under the key field in Settings.</summary>
    public static string KeyHelp(this LlmProvider p) => p switch
    {
        LlmProvider.Anthropic => L.T("llm.keyAnthropic", "Create a key at platform.claude.com › API Keys."),
        LlmProvider.OpenAI => L.T("llm.keyOpenAI", "Create a key at platform.openai.com › API keys."),
        LlmProvider.Gemini => L.T("llm.keyGemini", "Create a key at aistudio.google.com › Get API key."),
        LlmProvider.OpenRouter => L.T("llm.keyOpenRouter", "Create a key at openrouter.ai › Keys."),
        _ => L.T("llm.keyCustom", "Any server that speaks the OpenAI chat API, e.g. a local Ollama. Leave the key empty if it needs none."),
    };

    /// <summary>Shown in the result notice and in the log, never with the text.</summary>
    public static string Describe(Exception error, LlmProvider provider)
    {
        string name = provider.Title();
        if (error is not LlmException le) { return name + ": " + error.GetType().Name; }
        return le.Kind switch
        {
            LlmErrorKind.Network => L.F("llm.errNetwork", "Couldn't reach %@: %@", name, le.Detail),
            LlmErrorKind.AuthFailed => L.F("llm.errKey", "%@ rejected the API key. Check it in Settings › AI Service.", name),
            LlmErrorKind.ModelUnavailable => L.F("llm.errModelWin", "%@ doesn't know the model “%@”. %@", name, le.Model, le.Detail),
            LlmErrorKind.Overloaded => L.F("llm.errBusy", "%@ is busy or rate-limited (%d). Try again in a moment.", name, le.Status),
            LlmErrorKind.Refusal => L.T("llm.errRefusal", "Claude declined to edit this text."),
            LlmErrorKind.EmptyResponse => L.F("llm.errEmpty", "%@ returned no text.", name),
            LlmErrorKind.BadAddress => L.F("llm.errURL", "Invalid server address: %@", le.Detail),
            _ => $"{name} ({le.Status}): {le.Detail}",
        };
    }

    /// <summary>What the diagnostics log records — never user text, and not the provider's raw reply.</summary>
    public static string LogLine(Exception error) => error is LlmException le
        ? $"{le.Kind}" + (le.Status != 0 ? $" ({le.Status})" : "")
        : error.GetType().Name;
}

internal static class ApiKeyStore
{
    private static readonly string StorePath = Path.Combine(SettingsStore.DirectoryPath, "ai-keys.dat");
    /// <summary>
    /// Unprotect must get these same bytes. If they change, the existing file no longer decrypts,
    /// and Load then returns no keys.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("app.layoutfix.llm");
    private static readonly object gate = new();
    private static Dictionary<string, string>? cache;   // raw provider id → key

    public static string? Key(LlmProvider provider)
    {
        // A stored empty string counts as no key, so callers only ever get null or a non-empty
        // key.
        lock (gate) { return Load().TryGetValue(LlmProviders.RawValue(provider), out string? k) && k.Length > 0 ? k : null; }
    }

    /// <summary>An empty key removes it. True when the store now reflects the change.</summary>
    public static bool SetKey(string key, LlmProvider provider)
    {
        lock (gate)
        {
            // This works on a copy, so a failed write leaves the cached keys exactly as they were.
            Dictionary<string, string> all = new(Load());
            string value = key.Trim();
            if (value.Length == 0) { all.Remove(LlmProviders.RawValue(provider)); }
            else { all[LlmProviders.RawValue(provider)] = value; }
            try
            {
                // When the last key is removed, the file is deleted rather than holding an
                // encrypted empty object.
                if (all.Count == 0)
                {
                    if (File.Exists(StorePath)) { File.Delete(StorePath); }
                }
                else
                {
                    JsonObject json = new();
                    foreach ((string id, string? secret) in all) { json[id] = secret; }
                    var bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
                    byte[] encrypted = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
                    Directory.CreateDirectory(SettingsStore.DirectoryPath);
                    // Writing to a temporary file and then moving it means an interrupted write
                    // never leaves a half-written store in place of the old one.
                    string tmp = StorePath + ".tmp";
                    File.WriteAllBytes(tmp, encrypted);
                    File.Move(tmp, StorePath, overwrite: true);
                }
                // The cache is replaced only after the file change has succeeded.
                cache = all;
                Diag.Log("ai service: key " + (value.Length == 0 ? "removed" : "saved") + " for " + LlmProviders.RawValue(provider));
                return true;
            }
            catch (Exception e) { Diag.Log("ai service: the key could not be saved (" + e.GetType().Name + ")"); return false; }
        }
    }

    private static Dictionary<string, string> Load()
    {
        if (cache is not null) { return cache; }
        Dictionary<string, string> result = new();
        try
        {
            if (File.Exists(StorePath))
            {
                byte[] encrypted = File.ReadAllBytes(StorePath);
                byte[] bytes = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                if (JsonNode.Parse(Encoding.UTF8.GetString(bytes)) is JsonObject json)
                {
                    foreach ((string id, JsonNode? node) in json)
                    {
                        // Values that are not strings are dropped rather than failing the whole
                        // load.
                        if (node is JsonValue jv && jv.TryGetValue(out string? s)) { result[id] = s; }
                    }
                }
            }
        }
        // A failed read isn't cached, so the next call reads the file again instead of saving over
        // the keys it couldn't read.
        catch (Exception e) { Diag.Log("ai service: saved keys could not be read (" + e.GetType().Name + ")"); return result; }
        cache = result;
        return result;
    }
}

/// <summary>The running cost of the improvements, so switching to a pricier model is a visible decision.</summary>
public sealed class UsageStore
{
    private readonly SettingsStore settings;
    private readonly UsageLedger ledger;
    public event Action? Changed;

    public UsageStore(SettingsStore settings)
    {
        this.settings = settings;
        // When FromJson yields null, a fresh ledger starts from zero.
        ledger = UsageLedger.FromJson(settings.ImproveUsageJson) ?? new UsageLedger();
    }

    public UsageTotals ThisMonth => ledger.ThisMonth(DateTime.Now);
    public UsageTotals AllTime => ledger.AllTime;
    public IReadOnlyDictionary<string, UsageTotals> ByModel => ledger.ByModel;

    public void Record(LlmProvider provider, LlmUsage usage)
    {
        // The entry key joins the provider title and the model, so the same model name reached
        // through two providers is counted separately, e.g. "OpenRouter · m" and "OpenAI · m".
        ledger.Record(provider.Title() + " · " + usage.Model, usage, DateTime.Now);
        settings.ImproveUsageJson = ledger.ToJson();
        // The invariant culture keeps the log format the same in every locale. 0.00123 logs as
        // "$0.0012".
        string cost = usage.CostUsd is double c ? "$" + c.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) : "unknown";
        Diag.Log($"improve usage: {usage.InputTokens} in, {usage.OutputTokens} out, cost " + cost);
        Changed?.Invoke();
    }

    public void Reset()
    {
        ledger.Reset();
        settings.ImproveUsageJson = ledger.ToJson();
        Changed?.Invoke();
    }
}

/// <summary>Reads the focused field, asks the cloud service, and puts the rewrite back — replacing the selection,
/// or the whole field when nothing more specific is selected. Every outcome is announced; nothing is silent.</summary>
internal sealed class ImproveTextService
{
    private enum Target { Selection, Copied, WholeField, Clipboard }

    private readonly AppController app;
    private readonly AccessibilityService ax;
    private bool running;   // a second press while one is waiting on the network does nothing

    public ImproveTextService(AppController app, AccessibilityService ax)
    {
        this.app = app;
        this.ax = ax;
    }

    /// <summary>
    /// Every exception from awaited work is caught below, so this async void never throws into the
    /// dispatcher, and finally always clears running.
    /// </summary>
    public async void Run()
    {
        SettingsStore settings = app.Settings;
        if (!settings.ImproveEnabled) { return; }
        if (running)
        {
            app.ShowInfo(L.T("imp.busy", "Already improving text…"), null);
            return;
        }
        LlmProvider provider = settings.ImproveProvider;
        string? key = ApiKeyStore.Key(provider);
        if (LlmProviders.NeedsKey(provider) && string.IsNullOrEmpty(key))
        {
            app.ShowUnavailable(L.T("imp.noKey", "Improve Text needs an API key"), L.F("imp.noKeyDetailWin", "Add your %@ key in Settings › AI Service.", provider.Title()));
            app.ShowSettings(SettingsPage.AiService);
            return;
        }
        // The foreground process is taken before any await so that Put can tell whether the user
        // switched apps meanwhile. 0 means there is no foreground window, so nothing is done.
        uint pid = TextActions.ForegroundPid();
        if (pid == 0) { return; }

        // This is set only after the early returns, so none of them can leave the flag stuck on.
        running = true;
        try
        {
            app.ShowWorking(L.T("imp.working", "Improving text…"), provider.Title());
            (string text, Target target)? captured = await Capture();
            if (captured is not { } found)
            {
                app.ShowUnavailable(L.T("imp.nothing", "Nothing to improve"), L.T("imp.nothingDetail", "Click into the text you're writing (or select part of it), then try again."));
                return;
            }
            (string text, Target target) = found;
            Diag.Log($"improve: {text.Length} characters ({target}) → {LlmProviders.RawValue(provider)}");
            (string improved, LlmUsage? usage) = await new LlmClient(provider, settings.ImproveModel(provider), settings.ImproveBaseUrl(provider), key, settings.ImprovePrompt).ImproveAsync(TextActions.WithLineFeeds(text));
            // Usage is recorded before the text is put back, so the cost counts even when the
            // paste fails.
            if (usage is not null) { app.Usage.Record(provider, usage); }
            await Put(improved, text, target, pid);
        }
        catch (Exception e)
        {
            Diag.Log("improve failed: " + LlmText.LogLine(e));
            app.ShowUnavailable(L.T("imp.failed", "Couldn't improve the text"), LlmText.Describe(e, provider));
        }
        finally { running = false; }
    }

    /// <summary>What to improve: the selection, else the whole field, else what Ctrl+C brings back from a copy-only
    /// field. No usable text, no call — and a password field is never read.</summary>
    private async Task<(string text, Target target)?> Capture()
    {
        // A timeout yields the null default, which is treated like "no field".
        FieldText? field = await ax.RunAsync(AccessibilityService.ReadField, null, 4000, 0);
        if (field is null || field.Password) { return null; }
        // A read-only selection is sent for improvement but only ever returned on the clipboard,
        // never pasted over.
        if (!TextActions.Blank(field.Selection)) { return (field.Selection!, field.ReadOnly == true ? Target.Clipboard : Target.Selection); }
        bool wholeField = !TextActions.Blank(field.Value) && field.ReadOnly != true;
        // The whole field is used directly only when the API confirms nothing is selected.
        // Otherwise Ctrl+C is tried first, in case a selection exists that the API didn't report.
        if (field.SelectionKnown && wholeField) { return (field.Value!, Target.WholeField); }
        // Ctrl+C works where the accessibility API won't answer.
        string? copied = await TextActions.CopySelection();
        if (copied is not null) { return (copied, Target.Copied); }
        if (wholeField) { return (field.Value!, Target.WholeField); }
        // Select-all is sent only into an editable typing field, never into a read-only or
        // non-text control.
        if (!field.TypingField || field.ReadOnly == true) { return null; }
        // Nothing selected: select everything and copy.
        Diag.Log("improve: nothing selected — selecting the whole field");
        await TextActions.AfterModifiersReleased();
        TextInjector.SelectAll();
        // This gives the target time to apply the selection before Ctrl+C.
        await Task.Delay(150);
        return await TextActions.CopySelection() is string all ? (all, Target.Copied) : null;
    }

    /// <summary>Replaces the original text with the improved one, or leaves the improved text on the clipboard
    /// when replacing it isn't safe.</summary>
    private async Task Put(string improved, string original, Target target, uint pid)
    {
        if (TextActions.ForegroundPid() != pid)
        {
            TextActions.SetClipboard(improved);
            app.ShowInfo(L.T("imp.copied", "Improved text copied"), L.T("imp.copiedDetailWin", "You switched apps, so it wasn't inserted. Press Ctrl+V to paste it."));
            return;
        }
        // Differences in whitespace alone count as unchanged: "a  b\n" and "a b" both squeeze to
        // "a b".
        if (TextActions.Squeezed(improved) == TextActions.Squeezed(original))
        {
            // An unchanged result replaces nothing — say it reads well instead of writing the same text back in.
            app.ShowDone(L.T("imp.same", "The text already reads well"), L.T("imp.sameDetail", "No changes were needed."));
            return;
        }
        if (target == Target.Clipboard)
        {
            TextActions.SetClipboard(improved);
            Diag.Log("improve: the selected text is read-only; improved text left on the clipboard");
            app.ShowInfo(L.T("imp.copied", "Improved text copied"), L.T("imp.readOnlyDetailWin", "The selected text is read-only here. Press Ctrl+V where you want the improved version."));
            return;
        }

        // The text may have changed while the cloud was thinking; then the paste would replace the wrong text.
        bool? stillThere = target switch
        {
            Target.Selection => await ax.RunAsync(() => AccessibilityService.SelectionIs(original), null, 3000, 0),
            Target.WholeField => await ax.RunAsync(() => AccessibilityService.FieldIs(original), null, 3000, 0),
            _ => null,
        };
        // Null (the check failed, timed out, or the target is Copied) goes ahead with the paste;
        // only a confirmed mismatch stops it.
        if (stillThere == false)
        {
            TextActions.SetClipboard(improved);
            Diag.Log("improve: the text changed meanwhile; improved text left on the clipboard");
            app.ShowInfo(L.T("imp.copied", "Improved text copied"), L.T("imp.changedDetailWin", "The text changed while it was being improved. Select the part to replace and press Ctrl+V."));
            return;
        }

        app.MarkExternalEdit();
        if (target == Target.WholeField)
        {
            // Select the whole field through the accessibility API; the select-all key is the fallback for a field
            // that doesn't take it.
            if (!await ax.RunAsync(AccessibilityService.SelectAllFocused, false, 3000, 0))
            {
                await TextActions.AfterModifiersReleased();
                TextInjector.SelectAll();
                await Task.Delay(120);
            }
        }
        await PasteOver(improved, original, target);
    }

    /// <summary>Paste the rewrite over the text, confirming afterwards where the field allows it.</summary>
    private async Task PasteOver(string text, string original, Target target)
    {
        // The prior clipboard text is taken before it is overwritten, so it can be put back once
        // the paste is confirmed.
        string? saved = TextActions.ClipboardText();
        if (!TextActions.SetClipboard(text))
        {
            app.ShowUnavailable(L.T("imp.notPasted", "The text wasn't replaced"), L.T("imp.clipboardBusyWin", "The clipboard is in use by another app. Try again in a moment."));
            return;
        }
        await TextActions.AfterModifiersReleased();   // held shortcut modifiers would combine with Ctrl+V
        TextInjector.Paste();
        bool? found = await ax.RunAsync(() => AccessibilityService.WaitForText(text, 1600), null, 4000, 250);
        // Setting the value directly is only attempted for a whole field, where the original is
        // the entire value to match.
        if (found == false && target == Target.WholeField)
        {
            if (await ax.RunAsync(() => AccessibilityService.ReplaceWholeValue(original, text), false, 3000, 0))
            {
                TextActions.RestoreClipboard(saved, 300);
                Diag.Log("improve: replaced by setting the field's text");
                app.ShowDone(L.T("imp.done", "Text improved"), null);
                return;
            }
        }
        switch (found)
        {
            case true:
                TextActions.RestoreClipboard(saved, 300);
                Diag.Log("improve: replaced via paste (confirmed)");
                app.ShowDone(L.T("imp.done", "Text improved"), L.T("imp.undoWin", "Press Ctrl+Z to undo."));
                break;
            // The clipboard is not restored here, so the rewrite stays available for a manual
            // Ctrl+V.
            case false:
                Diag.Log("improve: paste not accepted; improved text left on the clipboard");
                app.ShowUnavailable(L.T("imp.notPasted", "The text wasn't replaced"), L.T("imp.notPastedDetailWin", "The improved version is on the clipboard: select your text and press Ctrl+V."));
                break;
            // Null means the field could not be read back. The clipboard keeps the rewrite, since
            // success is unconfirmed.
            default:
                Diag.Log("improve: pasted (field can't be read); improved text left on the clipboard");
                app.ShowDone(L.T("imp.done", "Text improved"), L.T("imp.undoWin", "Press Ctrl+Z to undo."));
                break;
        }
    }
}

/// <summary>Text, clipboard and keystroke helpers for improving text.</summary>
internal static class TextActions
{
    /// <summary>Whitespace-only text is not improvable.</summary>
    public static bool Blank(string s) => string.IsNullOrWhiteSpace(s);

    /// <summary>Collapse whitespace before a change is judged to be a change, or an unchanged result is written back in.</summary>
    public static string Squeezed(string s) => string.Join(" ", s.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Bare line feeds in place of CRLF and CR.</summary>
    public static string WithLineFeeds(string s) => s.Replace("\r\n", "\n").Replace('\r', '\n');

    /// <summary>Id of the process owning the foreground window, to detect an app switch during an operation.</summary>
    public static uint ForegroundPid()
    {
        IntPtr hwnd = Native.GetForegroundWindow();
        if (hwnd == IntPtr.Zero) { return 0; }
        Native.GetWindowThreadProcessId(hwnd, out uint pid);
        return pid;
    }

    public static string? ClipboardText()
    {
        // Four attempts with 20 ms pauses, so at most about 60 ms of waiting. Empty text is
        // returned as null, the same as non-text content.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            try { return Clipboard.ContainsText() ? Clipboard.GetText() is { Length: > 0 } t ? t : null : null; }
            catch (Exception) { System.Threading.Thread.Sleep(20); }   // another app holds the clipboard; retry shortly
        }
        return null;
    }

    public static bool SetClipboard(string text)
    {
        // CRLF, not bare LF: Notepad and the classic edit controls map bare line feeds into one unbroken line.
        string value = WithLineFeeds(text).Replace("\n", "\r\n");
        for (int attempt = 0; attempt < 5; attempt++)
        {
            // copy: true keeps the data on the clipboard after this process exits.
            try { Clipboard.SetDataObject(value, copy: true); return true; }
            catch (Exception) { System.Threading.Thread.Sleep(20); }
        }
        Diag.Log("clipboard: another app kept it busy; the text was not placed on it");
        return false;
    }

    /// <summary>Put back what was on the clipboard before the paste, once it has had its chance to read the rewrite.</summary>
    public static async void RestoreClipboard(string? saved, int afterMs)
    {
        // Null means there was no text before (empty or non-text content), so nothing is put back.
        if (saved is null) { return; }
        try
        {
            // The paste is asynchronous in some targets; restoring too early would paste the old text instead.
            if (afterMs > 0) { await Task.Delay(afterMs); }
            SetClipboard(saved);
        }
        catch (Exception e) { Diag.Log("clipboard: restore failed (" + e.GetType().Name + ")"); }
    }

    /// <summary>Held shortcut modifiers would combine with an injected Ctrl+C/Ctrl+V into different keys.
    /// With shift false, a held Shift is not waited for.</summary>
    public static async Task AfterModifiersReleased(bool shift = true)
    {
        // The wait for modifiers ends after 1.5 s even if a key is still held; the extra 50 ms
        // lets the release register.
        long deadline = Environment.TickCount64 + 1500;
        while (TextInjector.ModifiersHeld(shift) && Environment.TickCount64 < deadline) { await Task.Delay(30); }
        await Task.Delay(50);
    }

    /// <summary>Ctrl+C and wait for the clipboard to actually change to text. Null when nothing was copied.</summary>
    public static async Task<string?> CopySelection()
    {
        string? saved = ClipboardText();
        // The sequence number detects a copy even when the copied text equals what was already
        // there.
        uint before = TextInjector.ClipboardSequence();
        await AfterModifiersReleased();
        TextInjector.Copy();
        // Six polls of 150 ms give the copy up to about 0.9 s.
        for (int tries = 0; tries < 6; tries++)
        {
            await Task.Delay(150);
            if (TextInjector.ClipboardSequence() != before)
            {
                string? copied = ClipboardText();
                // A change that brings only blank text keeps the loop waiting. The restore needs
                // no delay because the copy has already been read.
                if (!Blank(copied!)) { RestoreClipboard(saved, 0); return copied; }
            }
        }
        return null;
    }
}
