/*
 * Builds the Practice Area window, where the user can try typing in the wrong layout against the
 * live engine and see what the engine sees. The constructor assembles a docked layout with a
 * header and power pill, a scrolling left column, and a fixed-width inspector sidebar. The left
 * column holds shortcut chips, a status banner, a chat box, a notes box and an analyzer. Refresh
 * rebuilds the pill, the banner and the inspector from the controller's state and snapshot, and it
 * runs on every StateChanged event until the window closes. Analyze redraws the analyzer's
 * per-word rows on each edit, and ShowSent redraws the recent chat messages.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LayoutFix.Core;
using LayoutFix.Windows;

namespace LayoutFix.App.Ui;

using static DS;

/// <summary>The Practice Area: a chat box, a multi-line notes box, the inspector
/// readout, and the analyzer that checks plain text without typing it.</summary>
public sealed class PracticeWindow : Window
{
    private readonly AppController app;
    private readonly TextBox analyzer;
    private readonly PowerPill pill;
    /// <summary>
    /// Every message sent from the chat box, in order; only the last four are displayed.
    /// </summary>
    private readonly List<string> sent = new();
    private readonly StackPanel sentList = VStack(6);
    private readonly StackPanel analysis = VStack(0);
    private readonly StackPanel inspector = VStack(14);
    private readonly ContentControl banner = new();

    public PracticeWindow(AppController app)
    {
        this.app = app;
        Title = L.T("pr.heading", "Practice Area");
        Width = 1000;
        Height = 760;
        MinWidth = 860;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = DS.WindowBackground;
        FontFamily = DS.Font;
        Icon = AppController.WindowIcon;

        pill = new PowerPill(app.State, app.TogglePaused);

        var header = BrandHeader(
            L.T("pr.heading", "Practice Area"),
            L.T("pr.intro", "Type here with the “wrong” layout on purpose — for example akuo while meaning שלום."),
            pill);
        DockPanel.SetDock(header, Dock.Top);

        var shortcuts = HStack(10,
            ShortcutChip(Hotkeys.Display(app.Settings.CorrectionHotkey), L.T("panel.convert", "Convert & switch")),
            ShortcutChip(Hotkeys.Display(app.Settings.KeepHotkey), L.T("panel.keep", "Keep as typed")),
            BigButton(L.T("panel.settings", "Settings"), DS.GSettings, false, () => app.ShowSettings(SettingsPage.General), 34),
            BigButton(L.T("panel.about", "About"), DS.GInfo, false, app.ShowAbout, 34));

        var chat = Field(17);
        chat.BorderBrush = DS.B(DS.BrandBottom, 0.5);
        chat.BorderThickness = new Thickness(1.5);
        // Enter with text moves the message into the sent list, clears the box and marks the key
        // handled. Enter in an empty box passes through untouched.
        chat.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && chat.Text.Length > 0)
            {
                sent.Add(chat.Text);
                chat.Clear();
                ShowSent();
                e.Handled = true;
            }
        };
        AutomationName(chat, L.T("pr.placeholder", "Type a message and press Enter"));

        ShowSent();

        var chatCard = Card(VStack(12,
            CardHeader(DS.GChat, DS.Brand, L.T("pr.chat", "Chat box — Enter sends"),
                L.T("pr.chatSub", "Try a wrong-layout message, then press Enter")),
            chat,
            SectionLabel(L.T("pr.sent", "Sent messages")),
            sentList), 16);

        var notes = Field(14, multiline: true);
        notes.MinHeight = 80;
        AutomationName(notes, L.T("pr.notes", "Multi-line notes — Enter inserts a line"));
        var notesCard = Card(VStack(12,
            CardHeader(DS.GNote, DS.Hot, L.T("pr.notes", "Multi-line notes — Enter inserts a line"),
                L.T("pr.notesSub", "A held Enter never adds a line either")),
            notes), 16);

        analyzer = Field(14);
        // The sample text is set before TextChanged is hooked, so it is the explicit Analyze call
        // after the card is built that renders the first rows.
        analyzer.Text = "akuo nv ,usv hello";
        analyzer.TextChanged += (_, _) => Analyze();
        AutomationName(analyzer, L.T("pr.analyzer", "Analyzer — check text without typing it"));
        var analyzerCard = Card(VStack(12,
            CardHeader(DS.GPulse, DS.Sea, L.T("pr.analyzer", "Analyzer — check text without typing it"),
                L.T("pr.analyzerHelp", "Each word is checked as if typed in the layout its letters come from.")),
            analyzer,
            analysis), 16);
        Analyze();

        var column = VStack(14, shortcuts, banner, chatCard, notesCard, analyzerCard);
        column.Margin = new Thickness(20);
        var left = new ScrollViewer { Content = column, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        inspector.Margin = new Thickness(16);
        var right = new ScrollViewer
        {
            Content = inspector,
            Width = 330,
            Background = DS.SidebarFill,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        DockPanel.SetDock(right, Dock.Right);

        var divider = new Border { Width = 1, Background = DS.Hairline };
        DockPanel.SetDock(divider, Dock.Right);

        // DockPanel docks children in the order they are added: first the header across the top,
        // then the sidebar at the far right, then the divider just left of it. The last child, the
        // left column, fills whatever space remains.
        var root = new DockPanel();
        root.Children.Add(header);
        root.Children.Add(right);
        root.Children.Add(divider);
        root.Children.Add(left);
        Content = root;

        // Refresh runs once now for the initial state and then on every StateChanged.
        // Unsubscribing on Closed stops the controller from updating a window that is gone and
        // from keeping a reference to it.
        Refresh();
        app.StateChanged += Refresh;
        Closed += (_, _) => app.StateChanged -= Refresh;
        // Focus waits for Loaded because the text box can't take keyboard focus before it is part
        // of a shown window.
        Loaded += (_, _) => chat.Focus();
    }

    /// <summary>
    /// A multiline field accepts Return, wraps its text and aligns it to the top; a single-line
    /// field doesn't wrap and centers its text vertically.
    /// </summary>
    private static TextBox Field(double size, bool multiline = false) => new()
    {
        FontFamily = DS.Font,
        FontSize = size,
        Padding = new Thickness(12, 9, 12, 9),
        Background = DS.FieldFill,
        Foreground = DS.Primary,
        BorderBrush = DS.Hairline,
        BorderThickness = new Thickness(1),
        AcceptsReturn = multiline,
        TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
        VerticalContentAlignment = multiline ? System.Windows.VerticalAlignment.Top
                                             : System.Windows.VerticalAlignment.Center,
    };

    private static UIElement CardHeader(string glyph,
        (System.Windows.Media.Color Top, System.Windows.Media.Color Bottom) colors,
        string title, string subtitle)
        => HStack(10,
            IconTile(glyph, colors, 30),
            VStack(1,
                Text(title, 14, FontWeights.SemiBold),
                Caption(subtitle, 11)));

    /// <summary>
    /// Rebuilds the list from scratch each time. It shows a placeholder when nothing has been sent,
    /// otherwise the four most recent messages as right-aligned bubbles, oldest first; after six
    /// sends, for example, messages three to six show.
    /// </summary>
    private void ShowSent()
    {
        sentList.Children.Clear();
        if (sent.Count == 0)
        {
            sentList.Children.Add(Text(L.T("pr.noneSent", "Nothing sent yet"), 12, color: Tertiary, wrap: true));
        }
        foreach (var text in sent.TakeLast(4))
        {
            sentList.Children.Add(new Border
            {
                Child = Text(text, 13, color: System.Windows.Media.Brushes.White, wrap: true),
                Background = BrandBrush,
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12, 6, 12, 7),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(40, 0, 0, 0),
            });
        }
    }

    /// <summary>
    /// Redraws one row per word. Words are split on spaces, newlines and tabs, and empty pieces are
    /// dropped, so a double space adds no row. Each word's language is taken from the first script
    /// found in this order: Hebrew, Arabic, Cyrillic, otherwise English.
    /// </summary>
    private void Analyze()
    {
        analysis.Children.Clear();
        var preferred = app.Settings.ChosenLayoutIDs;
        // Prefers a layout for the language that the user chose in settings, then falls back to
        // the first registered layout for it. It yields null when the registry has none, and in
        // that case the word gets no detection.
        var layoutFor = (string language) =>
            app.Detector.Registry.LayoutsFor(language).FirstOrDefault(l => preferred.Contains(l.Id))
            ?? app.Detector.Registry.LayoutsFor(language).FirstOrDefault();
        var words = analyzer.Text.Split([' ', '\n', '\t']).Where(w => w.Length > 0);
        var first = true;
        foreach (var word in words)
        {
            var chars = TextElements.Of(word);
            // For example, akuo has no Hebrew, Arabic or Cyrillic letters, so it is treated as
            // English and checked against an English layout.
            var language = chars.Any(Languages.IsHebrewLetter) ? "he"
                        : chars.Any(Languages.IsArabicLetter) ? "ar"
                        : chars.Any(Languages.IsCyrillicLetter) ? "ru" : "en";
            Detection? detection = null;
            if (layoutFor(language) is { } layout)
            {
                detection = app.Detector.Analyze(word, layout, app.Settings.Sensitivity, preferred).FirstOrDefault().Detection;
            }
            // A divider goes between rows, never before the first one.
            if (!first)
            {
                analysis.Children.Add(Divider());
            }
            first = false;
            // A null detection falls to the default arm, so a word with no layout shows as ignore
            // in gray, together with every confidence other than High and Moderate.
            var (verdict, tint) = detection?.Confidence switch
            {
                Confidence.High => (L.T("conf.high", "high"), Success),
                Confidence.Moderate => (L.T("conf.moderate", "suggest"), DS.BrandBottom),
                _ => (L.T("conf.low", "ignore"), System.Windows.Media.Colors.Gray),
            };
            // The original word is set in a monospaced font at a fixed width so the arrows line up
            // from row to row.
            var from = Text(word, 13);
            from.FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas");
            from.Width = 150;
            var to = Text(detection?.Converted ?? "—", 13, FontWeights.SemiBold);
            to.Width = 150;
            var row = Row(HStack(8, from, Glyph("\uE72A", 11, DS.Secondary), to), Tag(verdict, tint, filled: true), 12);
            row.Margin = new Thickness(4, 6, 4, 6);
            analysis.Children.Add(row);
        }
    }

    private void Refresh()
    {
        pill.Update(app.State);
        // The banner is hidden while the engine is active or holding Enter, and it is rebuilt for
        // every other state.
        banner.Content = app.State == TrayState.Active || app.State == TrayState.EnterHeld ? null : Banner();

        var snap = app.Snapshot;
        inspector.Children.Clear();
        inspector.Children.Add(SectionLabel(L.T("ins.title", "What LayoutFix sees")));

        // Blocked takes precedence: Enter reads Blocked when the snapshot says so, otherwise
        // Protected when protection is available, otherwise Not protected.
        var (enter, enterTint) = snap.EnterBlocked
            ? (L.T("ins.blocked", "Blocked"), Warning)
            : snap.ProtectionAvailable
                ? (L.T("ins.protected", "Protected"), Success)
                : (L.T("ins.unprotected", "Not protected"), System.Windows.Media.Colors.Gray);

        var engine = Card(VStack(9,
            Info(L.T("ins.engine", "Engine"), StatusTitle(app.State)),
            Info(L.T("ins.layout", "Keyboard"), app.LayoutName(app.CurrentLayoutId) ?? "—"),
            Info(L.T("ins.app", "Field"), snap.AppName ?? "—"),
            Row(Caption(L.T("ins.enter", "Enter"), 12), Tag(enter, enterTint, filled: true), 12),
            Info(L.T("ins.lastEnter", "Last Enter"), snap.LastEnterDecision ?? "—")), 14);
        inspector.Children.Add(engine);

        var typing = VStack(9,
            SectionLabel(L.T("ins.typing", "Typing")),
            Info(L.T("ins.word", "Current word"), snap.PendingWord.Length == 0 ? "—" : snap.PendingWord));

        if (snap.LastDetection is { } last)
        {
            typing.Children.Add(Info(L.T("ins.last", "Last check"), $"{last.Original} → {last.Converted}"));
            typing.Children.Add(Info(L.T("ins.conf", "Confidence"), $"{last.Confidence} ({last.Score:F1})"));
            foreach (var reason in last.Reasons)
            {
                typing.Children.Add(Caption("• " + reason, 11));
            }
        }
        inspector.Children.Add(Card(typing, 14));

        var issues = VStack(9, SectionLabel(L.T("ins.issues", "Flagged words")));
        if (snap.Suspects.Count == 0)
        {
            issues.Children.Add(Text(L.T("ins.none", "None"), 12, color: Tertiary, wrap: true));
        }
        foreach (var s in snap.Suspects)
        {
            issues.Children.Add(VStack(2,
                Text($"{s.Original} → {s.Converted}", 12.5, FontWeights.Medium, wrap: true),
                Caption(Describe(s), 11)));
        }
        inspector.Children.Add(Card(issues, 14));
    }

    /// <summary>
    /// Picks the action from the state. Unlicensed offers the account page, and Paused offers a
    /// resume button that calls the same toggle as the pill. Any other state that reaches this
    /// banner gets the advice to restart LayoutFix.
    /// </summary>
    private UIElement Banner()
    {
        var message = Text(
            L.F("pr.banner", "LayoutFix is not active: %@", StatusTitle(app.State)),
            13.5, FontWeights.SemiBold, wrap: true);
        var column = VStack(8, message);
        if (app.State == TrayState.Unlicensed)
        {
            var account = BigButton(L.T("menu.accountOpen", "Open Account"), DS.GPerson, true,
                () => app.ShowAccount(), 34);
            account.Width = 220;
            account.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            column.Children.Add(account);
        }
        else if (app.State == TrayState.Paused)
        {
            var resume = BigButton(L.MenuResume, DS.GPower, true, app.TogglePaused, 34);
            resume.Width = 220;
            resume.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            column.Children.Add(resume);
        }
        else
        {
            column.Children.Add(Caption(
                L.T("pr.bannerNoHook", "Windows didn't start LayoutFix's keyboard monitoring. Quit LayoutFix and open it again; the diagnostics log has the details."), 12));
        }
        return Card(HStack(12, IconTile(DS.GWarning, Hot, 30), column), 14);
    }

    /// <summary>
    /// Active and any state not listed here map to the active title.
    /// </summary>
    public static string StatusTitle(TrayState state) => state switch
    {
        TrayState.Paused => L.StatusPaused,
        TrayState.EnterHeld => L.StatusEnterBlocked,
        TrayState.Unavailable => L.StatusNoHook,
        TrayState.Unlicensed => L.StatusUnlicensed,
        _ => L.StatusActive,
    };

    /// <summary>
    /// Puts a caption on the left and the value on the right, right-aligned, wrapped and capped at
    /// 190 px, so that long values such as app names stay inside the 330 px sidebar.
    /// </summary>
    private static UIElement Info(string label, string value)
    {
        var v = Text(value, 12.5, FontWeights.Medium, wrap: true);
        v.TextAlignment = TextAlignment.Right;
        v.MaxWidth = 190;
        return Row(Caption(label, 12), v, 8);
    }

    /// <summary>
    /// Turns a suspect's state into a short phrase, and any kind not listed reads as lost track. A
    /// detached suspect gets position unknown appended, as in corrected · position unknown.
    /// </summary>
    private static string Describe(Suspect s)
    {
        var text = s.State.Kind switch
        {
            SuspectStateKind.Suggested => L.T("st.suggested", "suggested"),
            SuspectStateKind.Unresolved => L.T("st.unresolved", "unresolved — blocks Enter"),
            SuspectStateKind.Correcting => L.T("st.correcting", "correcting — verifying"),
            SuspectStateKind.Corrected => L.T("st.corrected", "corrected"),
            SuspectStateKind.Kept => L.T("st.kept", "kept"),
            SuspectStateKind.Removed => L.T("st.removed", "removed"),
            SuspectStateKind.ManuallyResolved => L.T("st.fixed", "fixed by you"),
            _ => L.T("st.lost", "lost track"),
        };
        if (s.Detached)
        {
            text += " · " + L.T("st.detached", "position unknown");
        }
        return text;
    }
}
