/*
 * Builds the WPF settings pages for Improve Text, Translate and the AI service they share, all
 * reading and writing the one settings store held by the app controller. The two feature pages
 * show the chosen service through ServiceLine, whose button opens the AI service page, where the
 * provider, model, server address and API key are edited and a live request tests them. Text
 * fields are written back through CommitLater after a typing pause or on losing focus, while the
 * key goes to ApiKeyStore only on Save or before a test. The usage card rebuilds itself whenever
 * the usage record raises Changed, for as long as it is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LayoutFix.Core;
using LayoutFix.Windows;

namespace LayoutFix.App.Ui;

internal static class AiPages
{
    //  Improve Text hands the text and the prompt to a language model over
    //  the network, so the AI service page states what leaves the machine
    //  and to whom.

    public static FrameworkElement Improve(AppController app, SettingsWindow w)
    {
        // The header's toggle writes ImproveEnabled straight to the store on every change; nothing
        // else on this page depends on it.
        var s = app.Settings;
        return SettingsPages.Page(
            DS.FeatureHeader(
                DS.GSparkle, DS.Improve,
                L.T("imp.title", "Improve Text"),
                L.T("imp.intro", "Press the shortcut while editing: the selected text — or the whole field when nothing is selected — is rewritten by the AI service you choose and put back in place."),
                s.ImproveEnabled,
                v => s.ImproveEnabled = v
            ),

            SettingsPages.ShortcutLine(app, w, (L.T("sc.improve", "Improve the selection or the field"), s.ImproveHotkey)),

            ServiceLine(w, LlmText.Title(s.ImproveProvider), L.T("imp.undoNoteWin", "Ctrl+Z undoes the change in most apps.")),
            PromptCard(s)
        );
    }

    /// <summary>
    /// Builds the editable prompt card with a Restore default link that is dimmed and disabled
    /// whenever the box already holds the default text.
    /// </summary>
    private static Border PromptCard(SettingsStore s)
    {
        const string defaultPrompt = "You are a professional editor. Improve the text the user sends you so it reads clearly, correctly and professionally.\n\n- Fix spelling, grammar and punctuation.\n- Improve clarity, flow and word choice; tighten wordy sentences.\n- Keep the original meaning, intent, tone and level of formality.\n- Reply in the same language as the text: Hebrew stays Hebrew, English stays English, mixed text stays mixed.\n- Keep names, numbers, dates, links, emojis, @mentions and the formatting (line breaks, lists, paragraphs).\n- Do not add new information, greetings or sign-offs that are not there.\n\nReturn only the improved text — no quotes, explanations, notes or preface.";

        // Field gives a single-line box; the settings below turn it into a multi-line editor that
        // grows from 200 to 420 pixels and then scrolls.
        TextBox? box = Field(s.ImprovePrompt);
        box.AcceptsReturn = true;
        box.TextWrapping = TextWrapping.Wrap;
        box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        box.VerticalContentAlignment = VerticalAlignment.Top;
        box.MinHeight = 200;
        box.MaxHeight = 420;
        box.FontSize = 12.5;
        DS.AutomationName(box, L.T("imp.prompt", "Prompt"));

        // Declared before assignment so the click handler and Sync can both capture the same
        // variable.
        Button? reset = null;
        reset = DS.LinkButton(L.T("imp.resetPrompt", "Restore default"), () =>
        {
            // Setting the text also raises TextChanged, so CommitLater will commit the same
            // default again after its pause; the direct store write makes the reset take effect at
            // once.
            box.Text = defaultPrompt;
            s.ImprovePrompt = defaultPrompt;
            Sync();
        });
        void Sync()
        {
            // The reset button is assigned before any call reaches Sync; the check only covers the
            // nullable capture.
            if (reset is null) return;
            // Enter in a WPF TextBox inserts CRLF, so both sides are compared with LF line breaks;
            // a prompt typed as "a\r\nb" matches a default of "a\nb".
            bool isDefault = LineFeeds(box.Text) == defaultPrompt;
            reset.IsEnabled = !isDefault;
            reset.Opacity = isDefault ? 0.45 : 1.0;
        }

        // The prompt is stored with LF breaks, the same form as the default, so reopening the page
        // after a reset still shows the link disabled.
        CommitLater(box, v => s.ImprovePrompt = LineFeeds(v));
        box.TextChanged += (_, _) => Sync();
        // Runs once at build so the link starts in the right state before any edit.
        Sync();

        return DS.Card(DS.VStack(10,
            DS.Row(DS.SectionLabel(L.T("imp.prompt", "Prompt")), reset, 12),
            DS.Caption(L.T("imp.promptHelp", "These instructions are sent with your text. Edit them to change the style — for example more formal, shorter, or friendlier."), 11.5),
            box), 16);
    }

    /// <summary>
    /// Only CRLF pairs are rewritten; a lone CR is left as it is.
    /// </summary>
    private static string LineFeeds(string s) => s.Replace("\r\n", "\n");

    // ───── Translate ─────

    public static FrameworkElement Translate(AppController app, SettingsWindow w)
    {
        var s = app.Settings;
        // Joins the chosen languages in press order, so two languages A and B show as "A  →  B".
        var chosen = string.Join("  →  ", TranslateService.ChosenLanguages(s).Select(L.Language));

        return SettingsPages.Page(
            DS.FeatureHeader(
                DS.GTranslate, DS.Translate,
                L.T("tr.title", "Translate"),
                L.T("tr.intro", "Select text you're writing and press the shortcut: it is replaced by its translation, still selected. Press again for the next language; the last press brings back the original. Text you selected on a page or copied is translated onto the clipboard and shown in a small window."),
                s.TranslateEnabled,
                v => s.TranslateEnabled = v
            ),

            SettingsPages.ShortcutLine(app, w, (L.T("sc.translate", "Translate — press again for the next language"), s.TranslateHotkey)),

            DS.Section(L.T("tr.languages", "Languages"),
                DS.Text(chosen, 14, FontWeights.SemiBold, null, true),
                DS.Caption(L.T("tr.languagesHelp", "The languages you type in, English first. Each press moves on to the next one."), 11.5),
                DS.LinkButton(L.T("tr.changeLanguages", "Change in Languages & Layouts…"), () => w.Show(SettingsPage.Languages))
            ),

            ServiceLine(w, LlmText.Title(s.ImproveProvider), null)
        );
    }

    /// <summary>How Improve Text and Translate reach the model, plus the way to change it.</summary>
    private static Border ServiceLine(SettingsWindow w, string title, string? detail)
    {
        // The button only navigates; the service itself is changed on the AI service page.
        var change = DS.BigButton(L.T("ai.change", "AI Service…"), DS.GChip, prominent: false, () => w.Show(SettingsPage.AiService), minHeight: 30);

        var lines = new List<UIElement> { DS.Row(DS.Text(title, 13, FontWeights.SemiBold, null, true), change, 12) };
        // Translate passes null here, so its service section carries no caption line.
        if (detail is not null) lines.Add(DS.Caption(detail, 11));

        return DS.Section(L.T("imp.provider", "AI service"), lines.ToArray());
    }

    /// <summary>
    /// Builds the page for the provider read on entry; the model, address and key controls are all
    /// bound to that provider and its raw key, not to whatever is chosen later.
    /// </summary>
    public static FrameworkElement AiService(AppController app, SettingsWindow w)
    {
        var s = app.Settings;
        var provider = s.ImproveProvider;
        var raw = LlmProviders.RawValue(provider);

        var options = DS.VStack(0);
        foreach (var choice in LlmProviders.All)
        {
            // Picking a row stores the provider and refreshes the window, so the controls built
            // for the previous provider are not reused for the new one.
            var row = DS.RadioRow(LlmText.Title(choice), choice == provider, () =>
            {
                // Clicking the already chosen row does nothing, avoiding a refresh with no change.
                if (s.ImproveProvider == choice) return;
                s.ImproveProvider = choice;
                w.Refresh();
            }, truncate: true);
            options.Children.Add(row);
        }

        // Models are kept per provider under its raw value; a provider with no stored model starts
        // with an empty box, which the placeholder shows as the default.
        var model = Field(s.ImproveModels.TryGetValue(raw, out var m) ? m : "");
        CommitLater(model, v =>
        {
            // The dictionary is read, changed and assigned back through the ImproveModels setter
            // instead of only being mutated in place.
            var all = s.ImproveModels;
            all[raw] = v.Trim();
            s.ImproveModels = all;
        });

        var modelTitle = L.T("imp.model", "Model");
        DS.AutomationName(model, modelTitle);

        // The address is what makes Community mode or a local server
        // possible, so it gets shown whenever the chosen provider needs one
        // and says, in words, where the text will go.
        TextBox? address = null;
        // Only these two providers get an address box. For the rest, address stays null and the
        // address Improve Text uses (improveBaseURLs, else the default base URL) is used.
        if (provider is LlmProvider.Community or LlmProvider.Ollama)
        {
            // Addresses are stored per provider the same way as models, trimmed on commit; an
            // empty entry falls back to the default base URL when testing.
            address = Field(s.ImproveBaseUrls.TryGetValue(raw, out var a) ? a : "");
            CommitLater(address, v =>
            {
                var all = s.ImproveBaseUrls;
                all[raw] = v.Trim();
                s.ImproveBaseUrls = all;
            });
            DS.AutomationName(address, L.T("imp.baseURL", "Server address"));
        }

        // The key box is filled from the stored key for this provider, or left empty when none is
        // stored.
        var keyBox = new PasswordBox
        {
            Password = ApiKeyStore.Key(provider) ?? "",
            FontFamily = DS.Font,
            FontSize = 13,
            Padding = new Thickness(10, 6, 10, 6),
            Background = DS.FieldFill,
            Foreground = DS.Primary,
            BorderBrush = DS.Hairline,
            BorderThickness = new Thickness(1),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        var keyName = L.F("imp.keyFor", "%@ API key", LlmText.Title(provider));
        DS.AutomationName(keyBox, keyName);
        // The placeholder wording depends on whether the provider needs a key; it sits over the
        // key box and hides as soon as anything is typed.
        var keyHint = Hint(LlmProviders.NeedsKey(provider) ? L.T("imp.keyPlaceholder", "Paste your API key") : L.T("imp.keyOptional", "Optional"));

        var savedMark = DS.HStack(5,
            DS.Glyph(DS.GLock, 10, DS.B(DS.Success)),
            DS.Text(L.T("imp.keySavedWin", "Saved encrypted for your Windows account"), 11, null, DS.B(DS.Success), false));
        // Starts hidden and is shown only after a save attempt that ApiKeyStore reports as failed.
        var notSaved = DS.Text(L.T("imp.keyNotSavedWin", "The key wasn't saved. Check that LayoutFix can write to its settings folder."), 11, null, DS.B(DS.Danger), true);
        notSaved.Visibility = Visibility.Collapsed;

        // Typing marks the row dirty; clicking Save — or asking the test
        // below to prove the key — commits it. A secret is rarely corrected a
        // character at a time, so it isn't saved on every keystroke, and the
        // state under the row is the whole story either way.
        Button? save = null;

        // Keeps the Save button, saved mark and placeholder in step with the box: Save is live
        // only when the trimmed entry differs from the stored key, and the mark shows whenever any
        // key is stored.
        void SyncKey()
        {
            var saved = ApiKeyStore.Key(provider) ?? "";
            // Trimming here means a pasted key with a stray trailing space counts as unchanged
            // from the stored one.
            bool unchanged = keyBox.Password.Trim() == saved;
            if (save is not null)
            {
                save.IsEnabled = !unchanged;
                save.Opacity = unchanged ? 0.45 : 1.0;
            }
            savedMark.Visibility = saved.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            keyHint.Visibility = keyBox.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // Stores the box content as typed for this provider, shows the failure line on a false
        // result and re-syncs the row; the result tells the caller whether the key was kept.
        bool SaveKey()
        {
            var stored = ApiKeyStore.SetKey(keyBox.Password, provider);
            notSaved.Visibility = stored ? Visibility.Collapsed : Visibility.Visible;
            SyncKey();
            return stored;
        }

        save = DS.BigButton(L.T("imp.saveKey", "Save"), DS.GCheck, prominent: false, () => SaveKey(), minHeight: 30);
        // Each edit only re-syncs the row; nothing is stored until Save or a test.
        keyBox.PasswordChanged += (_, _) => SyncKey();
        SyncKey();

        // Box and placeholder share one grid cell, so the hint is drawn over the box; Hint is not
        // hit-testable, so clicks still reach the box.
        var keyRow = new Grid();
        keyRow.Children.Add(keyBox);
        keyRow.Children.Add(keyHint);

        var keyColumn = DS.VStack(6,
            DS.Caption(keyName, 12),
            DS.Row(keyRow, save, 8), savedMark, notSaved,
            DS.Caption(LlmText.KeyHelp(provider), 11)
        );
        //  Set apart from Save — a test spends a request, so it never shares a
        //  click with the commit.
        bool testing = false;
        // The test button's label text is kept separately so it can read "Testing…" while a
        // request runs.
        var testText = DS.Text(L.T("imp.test", "Test connection"), 13, FontWeights.SemiBold, null, false);
        var testLabel = DS.HStack(8, DS.Glyph(DS.GBolt, 13, DS.Primary), testText);
        testLabel.HorizontalAlignment = HorizontalAlignment.Left;
        Button? test = null;
        // The outcome panel stays collapsed until the first test finishes, then shows an icon and
        // a message trimmed to about 50 pixels of height.
        var result = new DockPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var resultIcon = DS.Glyph(DS.GSuccess, 12, DS.B(DS.Success));
        resultIcon.VerticalAlignment = VerticalAlignment.Top;
        resultIcon.Margin = new Thickness(0, 2, 6, 0);
        var resultText = DS.Text("", 11.5, null, null, true);
        resultText.MaxHeight = 50;
        resultText.TextTrimming = TextTrimming.CharacterEllipsis;

        // Sends one real request with the current settings and shows the reply or the error beside
        // the button; the testing flag and the disabled button keep a second click from starting
        // an overlapping request while this one awaits.
        async void RunTest()
        {
            if (testing) return;
            testing = true;
            if (test is not null) test.IsEnabled = false;
            testText.Text = L.T("imp.testing", "Testing…");
            // Hides the previous outcome so an old result is never shown next to a running test.
            result.Visibility = Visibility.Collapsed;

            var okMark = false;
            string message;
            try
            {
                // The client below authorises with the stored key, not the box, so an edited key
                // must be stored first for the test to use it.
                if (keyBox.Password.Trim() != (ApiKeyStore.Key(provider) ?? ""))
                {
                    //  The test authorises with what's in the box, so it has
                    //  to be remembered; Save would have done this anyway.
                    SaveKey();
                }
                // An empty model box means the provider default, and an empty address box the
                // default base URL; without an address box, the address Improve Text uses.
                var modelText = model.Text.Trim().Length is 0 ? LlmProviders.DefaultModel(provider) : model.Text.Trim();
                // Without an address box the address Improve Text already uses is taken; with one,
                // an empty box means the provider's default base URL.
                var baseUrl = address is null ? s.ImproveBaseUrl(provider)
                    : address.Text.Trim().Length is 0 ? LlmProviders.DefaultBaseUrl(provider) : address.Text.Trim();
                // The stored prompt is sent with a fixed sample sentence, so a passing test proves
                // the prompt, model, address and key together.
                var (reply, usage) = await new LlmClient(provider, modelText, baseUrl, ApiKeyStore.Key(provider), s.ImprovePrompt)
                    .ImproveAsync("i hope your doing well, lets meet tomorow at the office");
                // A successful test spends a request, so whatever usage the provider reports is
                // recorded like any other.
                if (usage is not null) app.Usage.Record(provider, usage);
                okMark = true;
                message = L.F("imp.testOK", "Works: “%@”", reply);
            }
            catch (Exception e)
            {
                // Any failure, including one from saving the key, lands here; it is logged with
                // deduplication and turned into a provider-specific message for the page.
                Diag.Log("ai service: test failed: " + LlmText.LogLine(e), dedupe: true);
                message = LlmText.Describe(e, provider);
            }

            // Colour and icon are chosen from okMark alone, which is set only after the reply has
            // arrived.
            var brush = DS.B(okMark ? DS.Success : DS.Danger);
            resultIcon.Text = okMark ? DS.GSuccess : DS.GWarning;
            resultIcon.Foreground = brush;
            resultText.Text = message;
            resultText.Foreground = brush;
            result.Visibility = Visibility.Visible;

            // The label, button and flag are restored on both paths, so the button works again
            // after either outcome.
            testText.Text = L.T("imp.test", "Test connection");
            if (test is not null) test.IsEnabled = true;
            testing = false;
        }

        DockPanel.SetDock(resultIcon, Dock.Left);
        result.Children.Add(resultIcon);
        result.Children.Add(resultText);
        // The button is fixed at 200 pixels so its width does not jump between "Test connection"
        // and "Testing…".
        test = DS.FlatButton(testLabel, DS.Tint(0.06), DS.Tint(0.11), RunTest, new CornerRadius(12), new Thickness(14, 0, 14, 0), minHeight: 30);
        test.Width = 200;
        DS.AutomationName(test, L.T("imp.test", "Test connection"));
        var testRow = new DockPanel();
        DockPanel.SetDock(test, Dock.Left);
        testRow.Children.Add(test);
        // The result panel is the last child of the row, so it fills the space to the right of the
        // docked button.
        testRow.Children.Add(result);

        var content = new List<UIElement>
        {
            DS.SectionLabel(L.T("ai.forText", "AI service for Improve Text and Translate")),
            Labeled(L.T("imp.service", "Service"), options),
            Labeled(modelTitle, WithHint(model, LlmProviders.DefaultModel(provider).Length is 0 ? L.T("imp.modelReq", "model name") : LlmProviders.DefaultModel(provider))),
        };
        // The address row is added only for the two providers that were given an address box.
        if (address is not null) content.Add(Labeled(L.T("imp.baseURL", "Server address"), WithHint(address, LlmProviders.DefaultBaseUrl(provider))));
        content.Add(keyColumn);
        content.Add(testRow);

        return SettingsPages.Page(
            DS.Card(DS.VStack(12, content.ToArray()), 16),
            UsageCard(app),
            PrivacyCard(provider)
        );
    }

    /// <summary>What leaves the machine, stated where you decide to turn the feature on.</summary>
    private static Border PrivacyCard(LlmProvider provider)
    {
        // The tile is docked left and top-aligned so a caption that wraps over several lines runs
        // beside it.
        var tile = DS.IconTile(DS.GShield, DS.Green, 28);
        tile.Margin = new Thickness(0, 0, 12, 0);
        tile.VerticalAlignment = VerticalAlignment.Top;

        var row = new DockPanel();
        DockPanel.SetDock(tile, Dock.Left);
        row.Children.Add(tile);
        // The caption names the provider chosen on entry, so a refresh after changing service
        // updates it.
        row.Children.Add(DS.Caption(L.F("imp.privacy2Win", "Only when you use Improve Text or Translate, the text is sent over the internet to %@ with your API key. Nothing else ever leaves your PC, and layout fixing never uses AI.", LlmText.Title(provider)), 11.5));

        return DS.Card(row, 14);
    }

    /// <summary>How much the two features have cost you, refreshed as they're used.</summary>
    /// <remarks>Every figure here comes out of a response, so a provider that
    /// stays silent simply contributes none — that's the point of Usage being
    /// a record of what arrived rather than an estimate.</remarks>
    private static FrameworkElement UsageCard(AppController app)
    {
        // The card lives in a host border whose child Fill replaces on every rebuild, so the
        // host's place in the page never changes.
        var host = new Border();
        // Holds whether Reset has been clicked once; it survives rebuilds because it belongs to
        // this closure, not to Fill.
        bool confirmReset = false;

        // Rebuilds the whole card from the current usage record; it runs at creation, after each
        // reset click and on every Changed event.
        void Fill()
        {
            var usage = app.Usage;

            //  Reset is its own click — a count of what you've spent is not
            //  something to lose by stray or dragged input. It asks once
            //  before it forgets.
            UIElement? reset = null;
            // Reset appears only once at least one request has been counted over all time.
            if (usage.AllTime.Requests > 0)
            {
                reset = DS.FlatButton(
                    DS.Text(confirmReset ? L.T("use.confirm", "Click again to reset") : L.T("use.reset", "Reset"), 12.5, FontWeights.Medium, DS.B(confirmReset ? DS.Danger : DS.BrandBottom), false),
                    Brushes.Transparent, DS.Tint(0.04),
                    () =>
                    {
                        // The first click only arms the reset and relabels the button; the second
                        // clears the record and disarms it, and both rebuild the card.
                        if (confirmReset) { confirmReset = false; usage.Reset(); }
                        else confirmReset = true;
                        Fill();
                    }, new CornerRadius(6), new Thickness(4, 2, 4, 2), minHeight: 0);
            }

            //  Month and all time sit side by side: "what is this month
            //  costing me" and "what has it cost since the beginning" are
            //  the two questions somebody asks of a figure like this, and a
            //  single total answers neither.
            var columns = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = 2 };
            // Both columns share one UniformGrid row, so they always get equal widths.
            columns.Children.Add(Column(L.T("use.month", "This month"), usage.ThisMonth, new Thickness(0, 0, 6, 0)));
            columns.Children.Add(Column(L.T("use.all", "All time"), usage.AllTime, new Thickness(6, 0, 0, 0)));

            var content = DS.VStack(12,
                DS.Row(DS.SectionLabel(L.T("use.title", "Usage")), reset, 12),
                columns);

            //  The per-model split appears once any model has been counted.
            if (usage.ByModel.Count > 0)
            {
                var breakdown = DS.VStack(6, DS.Text(L.T("use.byModel", "By model"), 11, FontWeights.SemiBold, DS.Secondary, true));
                // Models are listed in ordinal key order, so the list keeps the same order from
                // one rebuild to the next.
                foreach (var model in usage.ByModel.Keys.OrderBy(k => k, StringComparer.Ordinal))
                {
                    var t = usage.ByModel[model];
                    breakdown.Children.Add(DS.Row(
                        DS.Text(model, 11.5, null, null, true),
                        DS.Text(L.F("use.modelLine", "%@ requests · %@ tokens · %@", Number(t.Requests), Number(t.Tokens), Cost(t)), 11.5, null, DS.Secondary, false),
                        12));
                }
                content.Children.Add(breakdown);
            }
            content.Children.Add(DS.Caption(L.T("use.note", "Counted from what each AI service reports for every Improve Text request. Claude costs are estimated from Anthropic's published prices and OpenRouter reports its own; your provider's console has the exact bill. Only counts are stored, never your text."), 11));

            host.Child = DS.Card(content, 16);
        }

        // Fills the card at once so it has content before it is ever loaded.
        Fill();
        var refill = new Action(Fill);
        // Removing before adding keeps exactly one subscription even when the card is loaded more
        // than once.
        host.Loaded += (_, _) => { app.Usage.Changed -= refill; app.Usage.Changed += refill; };
        // Unsubscribing on unload stops the usage record from rebuilding a card that is no longer
        // shown.
        host.Unloaded += (_, _) => app.Usage.Changed -= refill;
        return host;
    }

    /// <summary>
    /// One column of the usage card: the cost in large type, then requests and input, output and
    /// total tokens.
    /// </summary>
    private static Border Column(string title, UsageTotals t, Thickness margin)
    {
        var stats = DS.VStack(8,
            DS.Text(title.ToUpperInvariant(), 10.5, FontWeights.Bold, DS.Secondary, false),
            DS.Text(Cost(t), 24, FontWeights.Bold, null, false),
            Stat(L.T("use.requests", "Requests"), Number(t.Requests)),
            Stat(L.T("use.input", "Input tokens"), Number(t.InputTokens)),
            Stat(L.T("use.output", "Output tokens"), Number(t.OutputTokens)),
            Stat(L.T("use.total", "Total tokens"), Number(t.Tokens)));

        return new Border { Padding = new Thickness(12), Margin = margin, CornerRadius = new CornerRadius(12), Background = DS.Tint(0.035), Child = stats };
    }

    private static DockPanel Stat(string label, string value) =>
        DS.Row(DS.Caption(label, 11.5), DS.Text(value, 12, FontWeights.SemiBold, null, false), 12);

    /// <summary>
    /// Formats with group separators for the current culture, so 12345 shows as "12,345" under an
    /// English culture.
    /// </summary>
    private static string Number(long n) => n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// A null from CostText shows as "not priced" rather than as zero.
    /// </summary>
    private static string Cost(UsageTotals t) => t.CostText() ?? L.T("use.unpriced", "not priced");

    /// <summary>
    /// Shared styling for the page's plain text boxes; callers add multi-line, hint or commit
    /// behaviour themselves.
    /// </summary>
    private static TextBox Field(string text)
    {
        return new TextBox
        {
            Text = text,
            FontFamily = DS.Font,
            FontSize = 13,
            Padding = new Thickness(10, 6, 10, 6),
            Background = DS.FieldFill,
            Foreground = DS.Primary,
            BorderBrush = DS.Hairline,
            BorderThickness = new Thickness(1),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// The 13-pixel side margin lines the hint text up with the box's 10-pixel padding plus its
    /// border.
    /// </summary>
    private static TextBlock Hint(string text)
    {
        var hint = DS.Text(text, 13, null, DS.Tertiary, false);
        hint.IsHitTestVisible = false;
        hint.Margin = new Thickness(13, 0, 13, 0);
        return hint;
    }

    /// <summary>Overlays placeholder text on a box without turning the box into a combo.</summary>
    private static Grid WithHint(TextBox box, string placeholder)
    {
        var hint = Hint(placeholder);
        // The hint starts visible only for an empty box and then follows every text change.
        hint.Visibility = box.Text.Length is 0 ? Visibility.Visible : Visibility.Collapsed;
        box.TextChanged += (_, _) => hint.Visibility = box.Text.Length is 0 ? Visibility.Visible : Visibility.Collapsed;

        var grid = new Grid();
        grid.Children.Add(box);
        grid.Children.Add(hint);
        return grid;
    }

    /// <summary>
    /// Puts a small caption above a field, four pixels apart.
    /// </summary>
    private static StackPanel Labeled(string label, UIElement field) =>
        DS.VStack(4, DS.Caption(label, 12), field);

    /// <summary>Writes a text box back once typing pauses, and once more when focus leaves.</summary>
    private static void CommitLater(TextBox box, Action<string> commit)
    {
        // Each keystroke restarts the 600 ms timer, so typing at 0, 200 and 400 ms commits once,
        // at about 1000 ms.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        // Marks text changed since the last commit, so a tick or a focus loss with nothing new
        // commits nothing.
        bool dirty = false;

        void Flush()
        {
            // Stopping first means a pending tick cannot commit the same text again just after a
            // focus-loss flush.
            timer.Stop();
            if (!dirty) return;
            dirty = false;
            commit(box.Text);
        }

        timer.Tick += (_, _) => Flush();
        box.TextChanged += (_, _) => { dirty = true; timer.Stop(); timer.Start(); };
        // Leaving the box commits at once, so a change is not lost when focus moves away within
        // the 600 ms pause.
        box.LostFocus += (_, _) => Flush();
    }
}
