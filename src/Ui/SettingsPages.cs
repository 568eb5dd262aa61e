/*
 * Builds each page of the settings window as a WPF element tree from the current settings and app
 * state. Build picks the page, and most handlers write straight into app.Settings or the updater.
 * Handlers whose change alters what other controls show then call w.Refresh() or
 * app.RefreshSettingsWindow(). List and map settings are read, changed and then assigned back
 * through the property setter. The Apps page merges three sources into one list: running windowed
 * processes, apps the user picked with a file dialog, and apps already on the per-app off lists.
 * Icons for that list are cached per file path.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LayoutFix.Core;
using LayoutFix.Windows;
using WpfPanel = System.Windows.Controls.Panel;
using WpfSlider = System.Windows.Controls.Slider;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace LayoutFix.App.Ui;

/// <summary>The settings pages. <see cref="Build"/> dispatches to one of them; each is a stack of cards
/// that read and write the user's settings directly.</summary>
public static class SettingsPages
{
    /// <summary>Apps that can be in front without anyone typing into them (the clock, the shell, this app).</summary>
    static readonly HashSet<string> shellProcesses = new(StringComparer.OrdinalIgnoreCase)
        {"textinputhost.exe", "shellexperiencehost.exe", "searchhost.exe", "startmenuexperiencehost.exe", "lockapp.exe", "applicationframehost.exe", "systemsettings.exe", "layoutfix.exe"};

    /// <summary>
    /// One line on the Apps page, keyed by lower- or mixed-case exe name. Name is the display name,
    /// Path may be null when no file is known, and Custom is true for apps the user added through
    /// Add App.
    /// </summary>
    sealed record AppRow(string Exe, string Name, string? Path, bool Custom);

    /// <summary>
    /// Icon cache keyed by file path, case-insensitive. A null value is stored when extraction
    /// fails, so a failing path is not tried again on the next build of the Apps page.
    /// </summary>
    static readonly Dictionary<string, ImageSource?> icons = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps a page to its builder. Any value not named here, Words included, falls to the Words
    /// page.
    /// </summary>
    public static FrameworkElement Build(SettingsPage page, AppController app, SettingsWindow w) => page switch
    {
        SettingsPage.General => General(app),
        SettingsPage.Account => new AccountPanel(app),
        SettingsPage.Updates => Updates(app),
        SettingsPage.Shortcuts => Shortcuts(app),
        SettingsPage.LayoutFix => LayoutFix(app, w),
        SettingsPage.Languages => Languages(app, w),
        SettingsPage.Enter => Enter(app, w),
        SettingsPage.Apps => Apps(app, w),
        SettingsPage.Improve => AiPages.Improve(app, w),
        SettingsPage.Translate => AiPages.Translate(app, w),
        SettingsPage.AiService => AiPages.AiService(app, w),
        _ => Words(app, w),
    };

    /// <summary>
    /// Every page is a vertical stack of cards with 14 units between them.
    /// </summary>
    internal static StackPanel Page(params UIElement[] cards) => DS.VStack(14, cards);

    static FrameworkElement General(AppController app)
    {
        // Each control below is created with the current value and writes back to s on change. The
        // page itself is not rebuilt.
        var s = app.Settings;
        // The slider starts at 0.05, so the volume cannot be dragged to zero. Silence is reached
        // with the sound switch instead.
        var volume = new WpfSlider { Minimum = 0.05, Maximum = 1.0, Value = s.SoundVolume, Width = 260,
                                     IsEnabled = s.SoundEnabled, VerticalAlignment = VerticalAlignment.Center };
        // Each drag step writes the new volume at once, with no separate save step.
        volume.ValueChanged += (_, e) => s.SoundVolume = e.NewValue;
        // The slider has no visible label of its own, so it gets an automation name for screen
        // readers.
        DS.AutomationName(volume, L.T("set.volume", "Volume"));
        // The Test button plays the alert at the current volume. It starts disabled when sound is
        // off, just like the slider.
        var test = DS.BigButton(L.T("set.test", "Test"), DS.GPlay, false, app.PlayAlert, minHeight: 30);
        test.IsEnabled = s.SoundEnabled;
        // The sound switch's handler dims this row and disables its two controls in place, without
        // rebuilding the page.
        var volumeRow = DS.Row(DS.HStack(12, DS.Text(L.T("set.volume", "Volume"), 13), volume), test);
        volumeRow.Opacity = s.SoundEnabled ? 1.0 : 0.45;      // greyed out when sound is off
        // The pop-up kinds section makes one switch per kind in HudKinds.SettingsOrder. A switch
        // is on when the kind's key is absent from MutedPopups.
        return Page(
            DS.Section(null,
                DS.SwitchRow(L.T("set.loginWin", "Start LayoutFix when you sign in to Windows"),
                             s.LaunchAtLogin, v => s.LaunchAtLogin = v)),
            DS.Section(null,
                DS.Row(DS.Caption(AppController.VersionLine, 13),
                       DS.BigButton(L.T("menu.about", "About LayoutFix"), DS.GInfo, false, app.ShowAbout, minHeight: 30))),
            DS.Section(L.T("set.popups", "Pop-up messages"),
                DS.SwitchRow(L.T("set.popupsOn", "Show a message next to the text when LayoutFix corrects a word or holds Enter"),
                             s.ShowPopups, v => s.ShowPopups = v),
                DS.Caption(L.T("set.popupsHelpWin", "With messages off, LayoutFix works quietly: the tray icon still shows when Enter is held, and the sound plays if it's on."), 11.5)),
            DS.Section(L.T("set.popupKinds", "Kinds of message"),
                [.. HudKinds.SettingsOrder.Select(kind => DS.SwitchRow(HudKinds.SettingsLabel(kind),
                                 !s.MutedPopups.Contains(HudKinds.Key(kind)),
                                 on => { var muted = s.MutedPopups;
                                         // Removing every copy of the key before the optional
                                         // re-add leaves at most one entry. For example, turning
                                         // off a kind listed as ["x","x"] gives ["x"], and turning
                                         // it back on gives [].
                                         muted.RemoveAll(k => k == HudKinds.Key(kind));
                                         if (!on) muted.Add(HudKinds.Key(kind));
                                         // The edited list is assigned back through the setter
                                         // rather than left as an in-place change.
                                         s.MutedPopups = muted; })),
                 DS.Caption(L.T("set.popupKindsHelp", "Every message has a “Don't show this kind of message again” box. Ticking it turns that kind off here, and you can turn it back on here any time."), 11.5)]),
            DS.Section(L.T("set.caretLanguage", "Keyboard language"),
                DS.SwitchRow(L.T("set.caretLanguageOn", "Show the keyboard language next to the cursor"),
                             s.CaretLanguage, v => s.CaretLanguage = v),
                DS.Caption(L.T("set.caretLanguageHelp", "When the language changes, or you click into another text field, a small label such as EN or עב appears next to the text cursor for a moment."), 11.5)),
            DS.Section(L.T("set.weekly", "Weekly summary"),
                DS.SwitchRow(L.T("set.weeklyOn", "Show how many words LayoutFix fixed each week"), s.WeeklySummary, v => s.WeeklySummary = v),
                DS.Caption(L.T("set.weeklyHelp", "Counted on this PC only — just the number of words per day, never the words themselves."), 11.5)),
            DS.Section(L.T("set.sound", "Sound"),
                DS.SwitchRow(L.T("set.soundOn", "Play a short alert"), s.SoundEnabled,
                             v => { s.SoundEnabled = v; volume.IsEnabled = test.IsEnabled = v; volumeRow.Opacity = v ? 1.0 : 0.45; }),
                volumeRow,
                DS.Caption(L.T("set.soundHelp", "One alert per incident: if you keep typing in the same layout, later words are corrected quietly until you switch layouts or move to another field."), 11.5)));
    }

    static FrameworkElement Updates(AppController app)
    {
        // Both the status line and the buttons are computed once from the updater's state at build
        // time.
        var u = app.Updater;
        // The Ready phase is worded differently depending on mode. In Automatic mode the install
        // waits for a pause in typing; in Manual mode the user is asked instead.
        var automatic = u.Mode == Updater.UpdateMode.Automatic;
        // The Available, Downloading and Ready texts fall back to an empty version string when no
        // release is known. Failed prefers the updater's own error text, and any other phase shows
        // the running version.
        string statusText = u.State switch
        {
            Updater.Phase.Checking => L.T("upd.checking", "Checking for updates…"),
            Updater.Phase.UpToDate => L.F("upd.upToDate", "LayoutFix %@ is the latest version.", AppController.Version),
            Updater.Phase.Available => L.F("upd.available", "LayoutFix %@ is available.", u.Available?.Version ?? ""),
            Updater.Phase.Downloading => L.F("upd.downloading", "Downloading LayoutFix %@…", u.Available?.Version ?? ""),
            Updater.Phase.Ready => automatic
                ? L.F("upd.waiting", "LayoutFix %@ installs as soon as you pause typing.", u.Available?.Version ?? "")
                : L.F("upd.ready", "LayoutFix %@ is ready to install.", u.Available?.Version ?? ""),
            Updater.Phase.Failed => u.Error ?? L.T("upd.failed", "The update didn't complete."),
            _ => L.F("upd.current", "You have LayoutFix %@.", AppController.Version),
        };
        // The check is passed manual: true, which tells the updater that the user asked for it.
        var check = DS.BigButton(L.T("upd.checkNow", "Check Now"), DS.GSync, false, () => u.Check(manual: true), minHeight: 30);
        // Check Now is greyed while a check or download is in progress, so a second one cannot be
        // started from here.
        check.IsEnabled = u.State is not (Updater.Phase.Checking or Updater.Phase.Downloading);
        // The status text is bold when an update is available and drawn in the danger colour when
        // the last attempt failed.
        var status = DS.Row(DS.Text(statusText, 13,
                         u.State == Updater.Phase.Available ? FontWeights.SemiBold : FontWeights.Normal,
                         u.State == Updater.Phase.Failed ? DS.B(DS.Danger) : null), check);
        // The Version section grows as needed: the status row always, then the install button and
        // last-check line only when they apply.
        var versionRows = new List<UIElement> { status };
        // Here `is` binds tighter than `&&`, so this reads as (Available or Ready) and a known
        // release. That rules out a null Version in the label below.
        if (u.State is Updater.Phase.Available or Updater.Phase.Ready && u.Available is not null)
        {
            // The prominent install button appears only in the Available or Ready phase.
            var install = DS.BigButton(L.F("upd.install", "Install %@ and Restart", u.Available.Version),
                                       DS.GRocket, prominent: true, u.InstallNow, minHeight: 34);
            // Left-aligned so the button keeps its natural width instead of stretching across the
            // card.
            install.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            versionRows.Add(install);
        }
        // "g" is the short date plus short time in the current culture.
        if (u.LastCheck is { } lastCheck)
            versionRows.Add(DS.Caption(L.F("upd.lastCheck", "Last checked: %@", lastCheck.ToString("g")), 11));
        // Both radio rows set the mode and then ask the app to refresh the window. That refresh is
        // what lets the Ready text and the selected radio follow the change.
        return Page(
            DS.Section(L.T("upd.version", "Version"), versionRows.ToArray()),
            DS.Section(L.T("upd.how", "Installing updates"),
                DS.RadioRow(L.T("upd.auto", "Install updates automatically"), automatic,
                            () => { u.Mode = Updater.UpdateMode.Automatic; app.RefreshSettingsWindow(); }),
                DS.RadioRow(L.T("upd.manual", "Ask before installing"), !automatic,
                            () => { u.Mode = Updater.UpdateMode.Manual; app.RefreshSettingsWindow(); }),
                DS.Caption(L.T("upd.howHelpWin", "LayoutFix checks the LayoutFix website for new versions. Automatic updates install while you aren't typing and LayoutFix restarts by itself; your settings stay as they are."), 11.5)),
            DS.Section(L.T("upd.stats", "Install statistics"),
                DS.SwitchRow(L.T("upd.statsOn", "Send anonymous install statistics"), app.Settings.SendInstallStats,
                             v => app.Settings.SendInstallStats = v),
                DS.Caption(L.T("upd.statsHelpWin", "When LayoutFix is installed or updated it tells the website the version, the Windows build and the processor type — no account, device or IP address. It helps us know which versions are in use."), 11.5)));
    }

    // Shortcuts is a page of its own so it lists every shortcut together.
    static FrameworkElement Shortcuts(AppController app) => Page(
        DS.Section("LayoutFix",
            new HotkeyRecorder(app, L.T("set.hkCorrection", "Correct / switch layout"),
                               () => app.Settings.CorrectionHotkey, h => app.Settings.CorrectionHotkey = h,
                               Hotkeys.DefaultCorrection, () => app.Settings.KeepHotkey),
            DS.Divider(),
            new HotkeyRecorder(app, L.T("set.hkKeep", "Keep unchanged and unblock"),
                               () => app.Settings.KeepHotkey, h => app.Settings.KeepHotkey = h,
                               Hotkeys.DefaultKeep, () => app.Settings.CorrectionHotkey)),
        DS.Section(L.T("tab.improve", "Improve Text"),
            WhileOn(new HotkeyRecorder(app, L.T("sc.improve", "Improve the selection or the field"),
                                       () => app.Settings.ImproveHotkey, h => app.Settings.ImproveHotkey = h,
                                       Hotkeys.DefaultImprove, () => app.Settings.TranslateHotkey),
                    app.Settings.ImproveEnabled)),
        DS.Section(L.T("tab.translate", "Translate"),
            WhileOn(new HotkeyRecorder(app, L.T("sc.translate", "Translate — press again for the next language"),
                                       () => app.Settings.TranslateHotkey, h => app.Settings.TranslateHotkey = h,
                                       Hotkeys.DefaultTranslate, () => app.Settings.ImproveHotkey),
                    app.Settings.TranslateEnabled)),
        DS.Caption(L.T("set.hkHelpWin", "Shortcuts are matched by physical key, so they work in every layout. LayoutFix's Ctrl+Alt shortcuts use the left Alt key; the right Alt key (AltGr) keeps typing characters as usual."), 11.5));

    // A recorder whose feature is switched off is shown dimmed, because recording a shortcut for a feature that is
    // switched off accomplishes nothing.
    static FrameworkElement WhileOn(FrameworkElement e, bool on) { e.IsEnabled = on; e.Opacity = on ? 1.0 : 0.45; return e; }

    /// <summary>
    /// The feature page: a master switch, the two hotkeys, the correction options and links to the
    /// related pages.
    /// </summary>
    static FrameworkElement LayoutFix(AppController app, SettingsWindow w)
    {
        // Options under the radio rows are written directly. Mode and sensitivity changes also
        // call w.Refresh() so dependent rows are redrawn.
        var s = app.Settings;
        // autoCorrect is true in Auto mode. The two switches that follow the radio rows are enabled
        // only then.
        var autoCorrect = s.CorrectionMode == CorrectionMode.AutoCorrect;
        // A stack of links to the pages it points at.
        var more = DS.VStack(4);
        // A fixed four-entry list of subpages, shown in this order as link rows at the bottom of
        // the page.
        foreach (var page in new[] { SettingsPage.Languages, SettingsPage.Enter, SettingsPage.Apps, SettingsPage.Words })
        {
            // Each link row shows the page's icon tile and title on the left and a chevron on the
            // right. Its background is transparent at rest and lightly tinted on hover, and a
            // click navigates the window to that page.
            var bar = DS.FlatButton(DS.Row(DS.HStack(10, DS.IconTile(SettingsWindow.Glyph(page), SettingsWindow.Colors(page), 22),
                                                 DS.Text(SettingsWindow.PageTitle(page), 13)),
                                           DS.Glyph(DS.GChevron, 11, DS.Secondary)),
                                     Brushes.Transparent, DS.Tint(0.04), () => w.Show(page),
                                     radius: new CornerRadius(8), padding: new Thickness(4, 5, 6, 5));
            // The button's content is a composite layout, so the page title is set as its
            // accessible name.
            DS.AutomationName(bar, SettingsWindow.PageTitle(page));
            more.Children.Add(bar);
        }
        // The two switches that take autoCorrect as their last argument are greyed in
        // Alert-and-confirm mode. A mode change rebuilds the page, so they follow the radio
        // choice.
        return Page(
            DS.FeatureHeader(DS.GKeyboard, DS.Brand, "LayoutFix",
                L.T("lf.introWin", "Notices words typed in the wrong keyboard layout, corrects them, and holds Enter until they're fixed. Runs entirely on this PC."),
                s.Enabled, v => s.Enabled = v),
            ShortcutLine(app, w, (L.T("set.hkCorrection", "Correct / switch layout"), s.CorrectionHotkey),
                               (L.T("set.hkKeep", "Keep unchanged and unblock"), s.KeepHotkey)),
            DS.Section(L.T("set.correction", "When a layout mistake is likely"),
                DS.VStack(0,
                    DS.RadioRow(L.T("set.mode.auto", "Correct automatically, then switch with the shortcut"),
                                autoCorrect, () => { s.CorrectionMode = CorrectionMode.AutoCorrect; w.Refresh(); }),
                    DS.RadioRow(L.T("set.mode.confirm", "Alert and confirm — the shortcut corrects and switches"),
                                !autoCorrect, () => { s.CorrectionMode = CorrectionMode.AlertAndConfirm; w.Refresh(); })),
                DS.SwitchRow(L.T("set.autoSuggest", "Correct likely matches right away too (recommended — fixes the first word of a sentence)"),
                             s.AutoCorrectSuggestions, v => s.AutoCorrectSuggestions = v, autoCorrect),
                DS.SwitchRow(L.T("set.autoSwitch", "Switch the keyboard after every correction (even a single word)"),
                             s.AutoSwitch, v => s.AutoSwitch = v, autoCorrect),
                DS.SwitchRow(L.T("set.fixCaps", "Fix Caps Lock and double capitals (tHIS → This, HEllo → Hello)"),
                             s.FixCapitalization, v => s.FixCapitalization = v),
                DS.Row(DS.Text(L.T("set.sensitivity", "Detection sensitivity"), 13),
                       Sized(DS.Segmented([(Sensitivity.Conservative, L.T("set.sens.conservative", "Conservative")),
                                           (Sensitivity.Balanced, L.T("set.sens.balanced", "Balanced")),
                                           (Sensitivity.Aggressive, L.T("set.sens.aggressive", "Eager"))],
                                          s.Sensitivity, v => { s.Sensitivity = v; w.Refresh(); }), 330)),
                DS.Caption(L.T("set.sensHelp", "Clear and likely matches are corrected; unclear words are left alone. Turn off “Correct likely matches” to only suggest those."), 11.5)),
            DS.Section(L.T("lf.more", "More LayoutFix settings"), more));
    }

    /// <summary>
    /// Sets a fixed width and returns the same element, so it can be used inline inside nested
    /// builder calls.
    /// </summary>
    static FrameworkElement Sized(FrameworkElement e, double width) { e.Width = width; return e; }

    /// <summary>The “Shortcuts” block shown at the top of a feature's page: one key badge per hotkey, and a link
    /// to the Shortcuts page.</summary>
    internal static Border ShortcutLine(AppController app, SettingsWindow w, params (string Label, Hotkey Hotkey)[] items)
    {
        // One label-and-badge row per hotkey, in the order given, followed by a link to the
        // Shortcuts page.
        var rows = new List<UIElement>();
        foreach (var (label, hotkey) in items)
            rows.Add(DS.Row(DS.Text(label, 13), DS.KeyBadge(Hotkeys.Display(hotkey))));
        // The link navigates inside the same window instead of editing hotkeys here.
        rows.Add(DS.LinkButton(L.T("sc.changeIn", "Change in Shortcuts…"), () => w.Show(SettingsPage.Shortcuts)));
        // With no items passed, the section holds only the link.
        return DS.Section(L.T("tab.shortcuts", "Shortcuts"), rows.ToArray());
    }

    /// <summary>
    /// Three blocks: the partner-language picker, the main-language choice, then one layout card
    /// per language in use plus a card for the active layout.
    /// </summary>
    static FrameworkElement Languages(AppController app, SettingsWindow w)
    {
        // Every tile handler here writes settings and then refreshes the window, so the tiles,
        // badges and layout cards are built again from the new values.
        var s = app.Settings;
        var others = s.OtherLanguages;                              // the one the user picked
        // English goes last. For example, ["he"] becomes ["he","en"], and this order decides the
        // order of the main-language tiles and the layout cards.
        var running = others.Append("en").ToList();                 // English + theirs

        var cards = new List<UIElement>
        {
            DS.FeatureHeader(DS.GSync, DS.Green, L.T("lang.autoSwitch", "Auto Language Switch"),
                L.T("lang.autoSwitchHelp", "When two words in a row had to be converted to the other language, the keyboard switches to that language, so you just keep typing."),
                s.AutoLanguageSwitch, v => s.AutoLanguageSwitch = v),
        };

        // The second language: Setup's picker, as a row of tiles. Removes any other language, since LayoutFix works
        // with exactly one.
        var pick = new UniformGrid3();
        // One tile per supported language. A language counts as chosen if it appears in
        // OtherLanguages.
        foreach (var lang in SettingsStore.SupportedLanguages)
        {
            bool on = others.Contains(lang);
            // The two glyphs are the ticked and unticked circle marks. The ticked one uses the
            // brand colour.
            var check = DS.Glyph(on ? "\uECCB" : "\uECCA", 18, on ? DS.B(DS.BrandBottom) : DS.Secondary);
            var content = DS.Row(DS.HStack(12, DS.Keycap(DS.LanguageGlyph(lang), on, 40), DS.Text(L.Language(lang), 15, FontWeights.SemiBold, null, false)), check);
            pick.Children.Add(ChoiceTile(content, on, () =>
            {
                var current = s.OtherLanguages;
                // Clicking the current partner does nothing, not even a refresh.
                if (current.Contains(lang)) return;                  // it's already the partner language
                // The partner list is replaced, not appended to, so only one partner language
                // remains.
                s.OtherLanguages = [lang];
                // This keeps MainLanguage inside the pair. For example, with partner "he" as main,
                // picking "ru" gives OtherLanguages ["ru"] and MainLanguage "ru". With English as
                // main, the main language stays unchanged.
                if (current.Contains(s.MainLanguage)) s.MainLanguage = lang;   // it was the main one, so main becomes the other one
                // Layouts are reloaded before the refresh, so the rebuilt layout cards list
                // keyboards for the new partner.
                app.ReloadLayouts();
                w.Refresh();
            }, L.Language(lang)));
        }
        // The help text names the current correction hotkey as it appears on the key badge.
        cards.Add(DS.Section(L.T("setup.otherLanguage", "The language you type with English"),
            pick,
            DS.Caption(L.F("setup.otherHelpOneWin", "LayoutFix works with two languages at a time: English and the one you pick here. Text typed in the wrong layout between them is fixed, and %@ switches between their keyboards.", Hotkeys.Display(s.CorrectionHotkey)), 11.5)));

        // Main language.
        var mainGrid = new UniformGrid3 { Columns = Math.Min(4, running.Count) };
        // The grid has at most four columns, and fewer when there are fewer languages. With one
        // partner plus English, it shows two tiles side by side.
        foreach (var lang in running)
        {
            // Exactly one tile is marked main when MainLanguage is one of the running languages.
            // Otherwise none is marked.
            bool main = s.MainLanguage == lang;
            var text = DS.VStack(3, DS.Text(L.Language(lang), 15, FontWeights.SemiBold, null, false),
                DS.Text(main ? L.T("setup.mainBadge", "Main language") : L.T("setup.secondBadge", "Second language"),
                    11, FontWeights.Medium, main ? DS.B(DS.BrandBottom) : DS.Secondary, false));
            var content = DS.Row(DS.HStack(12, DS.Keycap(DS.LanguageGlyph(lang), main, 46), text),
                main ? DS.Glyph(DS.GSuccess, 18, DS.B(DS.BrandBottom)) : null!);
            // Choosing a main language only sets MainLanguage. Layouts are not reloaded here,
            // unlike when the partner changes.
            mainGrid.Children.Add(ChoiceTile(content, main, () => { s.MainLanguage = lang; w.Refresh(); }, L.Language(lang)));
        }
        cards.Add(DS.Section(L.T("setup.languages", "Languages"), mainGrid,
            DS.Caption(L.T("setup.mainHelp", "When there is no earlier text to go by, an unclear first word leans toward your main language, and text typed in your main language's layout needs stronger evidence before it is changed."), 11.5)));

        // Layouts: one card per language, listing the keyboards Windows offers for it.
        foreach (var lang in running) cards.Add(LayoutCard(app, w, lang));
        // The card for the active layout also lists installed layouts whose language is not in the
        // running list.
        cards.Add(NowCard(app, running));
        return Page(cards.ToArray());
    }

    /// <summary>A big "pick one" tile: the chosen one is filled and outlined with the brand colour.</summary>
    static Button ChoiceTile(UIElement content, bool on, Action pick, string name)
    {
        // The selected tile uses a light brand-colour fill, with a slightly stronger one on hover.
        // Others use a neutral tint.
        var b = DS.FlatButton(content,
            on ? DS.B(DS.BrandBottom, 0.08) : DS.Tint(0.03),
            on ? DS.B(DS.BrandBottom, 0.12) : DS.Tint(0.06), pick, radius: new CornerRadius(14), padding: new Thickness(12));
        // The cast assumes FlatButton puts its content inside a Border. If the button's content
        // were anything else, this line would throw InvalidCastException.
        var border = (Border)b.Content;                          // the border the button wrapped the content in
        border.BorderBrush = on ? DS.B(DS.BrandBottom) : DS.Hairline;
        // A 2-unit brand outline marks the chosen tile. Others get a 1-unit hairline.
        border.BorderThickness = new Thickness(on ? 2 : 1);
        // The right margin spaces tiles apart inside the uniform grid.
        b.Margin = new Thickness(0, 0, 12, 0);
        DS.AutomationName(b, name);
        return b;
    }

    /// <summary>One card per keyboard language: the layout it maps and switches to, and the options to change that.</summary>
    static Border LayoutCard(AppController app, SettingsWindow w, string lang)
    {
        // The card reads the chosen layout from settings and offers every installed layout for the
        // language as a radio row.
        var s = app.Settings;
        // Only layouts whose language code matches exactly are listed.
        var installed = app.Layouts.Where(l => l.LanguageCode == lang).ToList();
        // English stores its layout in PreferredA. Other languages look it up in LanguageLayouts,
        // and a language with no entry gets "", which selects no row.
        string? chosen = lang == "en" ? s.PreferredA : s.LanguageLayouts.TryGetValue(lang, out var p) ? p : "";
        var switchNow = DS.BigButton(L.T("setup.switchNow", "Switch now"), DS.GSwitch, false,
                                     () => app.SelectLayout(chosen), minHeight: 30);
        // Switch now is enabled only when a layout has been chosen and it is not already the
        // active one.
        switchNow.IsEnabled = chosen.Length > 0 && app.CurrentLayoutId != chosen;
        // A disabled button is also dimmed, matching the 0.45 opacity used elsewhere for controls
        // that are off.
        switchNow.Opacity = switchNow.IsEnabled ? 1.0 : 0.45;
        var title = DS.VStack(1, DS.Text(L.F("setup.layoutFor", "%@ keyboard layout", L.Language(lang)), 14, FontWeights.SemiBold),
                                 DS.Caption(L.T("setup.layoutHelp", "The exact layout LayoutFix converts to and switches to")));
        // English gets a different icon colour from the partner language, so the two cards can be
        // told apart.
        var header = DS.Row(DS.HStack(10, DS.IconTile(DS.GKeyboard, lang != "en" ? DS.Brand : DS.Sea, 30), title), switchNow);
        var panel = DS.VStack(10, header);

        // With no keyboard for this language installed, the card shows a warning and a link to the
        // Windows language settings instead of a list.
        if (installed.Count == 0)
        {
            panel.Children.Add(DS.Text(L.F("setup.noKeyboardWin", "Add a %@ keyboard to Windows in Settings › Time & language › Language & region, and it appears here.", L.Language(lang)),
                                       11.5, color: DS.B(DS.Warning)));
            panel.Children.Add(DS.LinkButton(L.T("setup.openLanguageSettings", "Open Language & region settings"), OpenLanguageSettings, DS.GLink));
        }
        else
        {
            // A language can have several keyboard layouts (Israeli Hebrew - Standard, Phonetic, QWERTY), so each is a row
            // to pick from.
            var list = DS.VStack(0);
            // Rows follow the order of app.Layouts.
            for (int i = 0; i < installed.Count; i++)
            {
                var layout = installed[i];
                // A hairline goes between rows, not above the first. It is indented 34 units so it
                // starts under the row text rather than under the radio mark.
                if (i > 0) list.Children.Add(new Border { Height = 1, Background = DS.Hairline, Margin = new Thickness(34, 0, 0, 0) });
                var badges = DS.HStack(6);
                // The Active tag marks the layout Windows has active right now, which may differ
                // from the chosen one.
                if (layout.Id == app.CurrentLayoutId) badges.Children.Add(DS.Tag(L.T("setup.tagActive", "Active"), DS.BrandBottom));
                // The id is copied to a local so the click handler below captures that row's id.
                string id = layout.Id;
                list.Children.Add(DS.RadioRow(layout.LocalizedName, layout.Id == chosen, () =>
                {
                    if (lang == "en") s.PreferredA = id;
                    else { var map = s.LanguageLayouts; map[lang] = id; s.LanguageLayouts = map; }
                    // Layouts are reloaded before the page is redrawn, so the new choice is used
                    // for conversion and for Switch now.
                    app.ReloadLayouts();
                    w.Refresh();
                }, badges));
            }
            // The rows sit in a rounded, lightly tinted box with 2 units of padding.
            panel.Children.Add(new Border { Child = list, CornerRadius = new CornerRadius(10), Background = DS.Tint(0.025), Padding = new Thickness(2) });
            panel.Children.Add(DS.LinkButton(L.T("setup.addMore", "Add another keyboard in Windows Settings"), OpenLanguageSettings, DS.GLink));
        }
        return DS.Card(panel);
    }

    static void OpenLanguageSettings()
    {
        // UseShellExecute is needed so the ms-settings: URI is handed to the shell, which opens
        // the Windows Settings app rather than treating it as a program path.
        try { Process.Start(new ProcessStartInfo("ms-settings:regionlanguage") { UseShellExecute = true }); }
        catch (Exception ex) { Diag.Log("open language settings failed: " + ex.GetType().Name); }
    }

    /// <summary>The keyboard layout active right now, and any other layouts on this PC outside the chosen languages.</summary>
    static Border NowCard(AppController app, List<string> languages)
    {
        // When the current layout id matches no known layout, the name shows as an em dash and the
        // keycap gets a null language code.
        var active = app.Layouts.FirstOrDefault(l => l.Id == app.CurrentLayoutId);
        var name = active is null ? "—" : active.LocalizedName + " — " + L.Language(active.LanguageCode);
        var panel = DS.VStack(10, DS.SectionLabel(L.T("setup.now", "Right now")),
            DS.HStack(12, DS.Keycap(DS.LanguageGlyph(active?.LanguageCode), true, 40),
                DS.VStack(2, DS.Caption(L.T("setup.active", "Active keyboard layout")),
                             DS.Text(name, 14, FontWeights.SemiBold))));
        // Layouts are counted here when their language is neither English nor the partner,
        // matching the languages list passed in by the caller.
        var others = app.Layouts.Where(l => !languages.Contains(l.LanguageCode)).ToList();
        // This line is added only when such layouts exist, and their names are joined with commas.
        if (others.Count > 0)
            panel.Children.Add(DS.Caption(L.F("setup.otherEnabledLineWin", "Also on this PC, outside LayoutFix's languages: %@", string.Join(", ", others.Select(l => l.LocalizedName))), 11.5));
        return DS.Card(panel);
    }

    /// <summary>
    /// One master switch plus four options that apply only while Enter protection is on, followed
    /// by explanatory text.
    /// </summary>
    static FrameworkElement Enter(AppController app, SettingsWindow w)
    {
        var s = app.Settings;
        // on is read once at build time. The four sub-switches take it as their enabled state,
        // which is why the master switch's handler refreshes the window.
        var on = s.EnterProtection;
        // A local helper so the three explanation paragraphs share one caption size.
        UIElement Caption(string t) => DS.Caption(t, 12.5);
        return Page(
            DS.Section(null,
                DS.SwitchRow(L.T("set.enter", "Block Enter while a likely layout mistake is unresolved"),
                             on, v => { s.EnterProtection = v; w.Refresh(); }),
                DS.SwitchRow(L.T("set.enterModsWin", "Also block Shift, Ctrl and Alt + Enter"),
                    s.BlockModifiedEnter, v => s.BlockModifiedEnter = v, on),
                DS.SwitchRow(L.T("set.enterCtrlWin", "Also block Ctrl+M and Ctrl+J (Enter in terminals)"),
                    s.BlockControlEnter, v => s.BlockControlEnter = v, on),
                DS.SwitchRow(L.T("set.enterSuggest", "Also block for suggestions (moderate confidence)"),
                    s.BlockOnSuggestions, v => s.BlockOnSuggestions = v, on),
                DS.SwitchRow(L.T("set.trust", "Accept corrections in fields whose text can't be read back"),
                             s.TrustUnverifiable, v => s.TrustUnverifiable = v, on)),
            DS.Section(L.T("set.enterHow", "How it works"),
                Caption(L.T("set.enterHow1", "The word you just typed is checked before Enter reaches the app. If it needs attention, that Enter press is dropped — it is never sent later. After a fix, press Enter again to send.")),
                Caption(L.T("set.enterHow2", "The block ends when the text is corrected and confirmed, when you fix or delete it yourself, or when you choose Keep unchanged. Switching layouts alone does not count as a fix.")),
                Caption(L.T("set.enterHow3Win", "Scope: Enter typed on the keyboard, in the field where the mistake is. A Send button you click works as usual. In password fields typing stays private to the app, so protection rests there — the tray icon shows it."))));
    }

    /// <summary>
    /// One row per app with two switches, plus a remove button for apps the user added.
    /// </summary>
    static FrameworkElement Apps(AppController app, SettingsWindow w)
    {
        // Both switches write through SetListed with a list name. A switch that is on means the
        // app is absent from that list.
        var s = app.Settings;
        // Apps that currently have open windows, plus any you added, plus apps already on the detect or Enter lists.
        var rows = AppRows(app);

        // "Add App": merges the chosen programs into the list and remembers each one's file, since there is no open
        // window to get its name or icon from.
        var add = DS.BigButton(L.T("set.addApp", "Add App…"), DS.GAdd, prominent: true,
                               () => { if (AddApps(app)) w.Refresh(); }, minHeight: 34);
        // The Add App button gets a fixed width so the caption beside it takes the remaining
        // space.
        add.Width = 140;
        // The list opens with a help caption and the Add button on one row. Each app row below is
        // preceded by a divider.
        var list = DS.VStack(10, DS.Row(DS.Caption(L.T("set.appsListHelpWin", "Open apps are listed automatically. Add any other app by choosing its program file (.exe)."), 11.5), add));
        // Rows come sorted by display name from AppRows.
        foreach (var row in rows)
        {
            list.Children.Add(DS.Divider());
            // The exe name is copied to a local so the handlers below capture this row's value.
            string exe = row.Exe;
            // Detect is on unless the exe is in ExcludedApps. Turning it off passes true to
            // SetListed, which adds the exe to "excludedApps".
            var detect = new Switch(!s.ExcludedApps.Contains(exe));
            detect.Toggled += v => s.SetListed("excludedApps", exe, !v);
            DS.AutomationName(detect, row.Name + ": " + L.T("set.detect", "Detect"));
            // Protect Enter follows the same inverted rule with EnterOffApps.
            var enter = new Switch(!s.EnterOffApps.Contains(exe));
            enter.Toggled += v => s.SetListed("enterOffApps", exe, !v);
            // The row's app name goes into each switch's accessible name, so screen readers can
            // tell the switches on different rows apart.
            DS.AutomationName(enter, row.Name + ": " + L.T("set.protectEnter", "Protect Enter"));
            // "Detect" and "Protect Enter" are labelled on every row.
            var toggles = DS.HStack(10, DS.Caption(L.T("set.detect", "Detect"), 12), detect,
                                        DS.Caption(L.T("set.protectEnter", "Protect Enter"), 12), enter);
            // Only Custom rows can be removed. Running apps and apps on the off lists return on
            // the next build whatever this list holds.
            if (row.Custom)
            {
                // Removal filters the exe out of CustomApps and rebuilds the page. An app that is
                // still running or still on an off list keeps its row, without the Custom marker.
                var remove = DS.FlatButton(DS.Glyph(DS.GRemove, 12, DS.Secondary), Brushes.Transparent, DS.Tint(0.06),
                    () => { s.CustomApps = s.CustomApps.Where(x => x != exe).ToList(); w.Refresh(); },
                    radius: new CornerRadius(6), padding: new Thickness(6));
                remove.ToolTip = L.T("set.removeApp", "Remove from this list");
                DS.AutomationName(remove, L.T("set.removeApp", "Remove from this list"));
                toggles.Children.Add(remove);
            }
            // The info column holds the display name, an "Added by you" line for custom apps, and
            // the exe name.
            var info = DS.VStack(1, DS.Text(row.Name, 13, null, null, false));
            if (row.Custom) info.Children.Add(DS.Caption(L.T("set.addedByYou", "Added by you"), 10.5));
            info.Children.Add(DS.Caption(row.Exe, 10.5));
            // AppIcon falls back to a generic tile when the row has no path.
            list.Children.Add(DS.Row(DS.HStack(10, AppIcon(row.Path), info), toggles));
        }
        return Page(
            DS.Section(L.T("set.appsHelp", "Turn detection or Enter protection off for specific apps"), list),
            DS.Section(L.T("set.adminApps", "Apps run as administrator"),
                DS.HStack(12, DS.IconTile(DS.GAdmin, DS.Hot, 28),
                    Sized(DS.Caption(L.T("set.adminAppsHelp", "Windows keeps apps that run as administrator separate from other apps, so typing in them stays exactly as you type it. LayoutFix tells you once when such an app is in front. To fix typing there too, start LayoutFix itself with right-click › Run as administrator."), 12), 520))));
    }

    /// <summary>
    /// Builds the Apps list from running processes first, then custom apps, then apps on either off
    /// list. The first source to name an exe decides its row, except that custom apps are marked
    /// Custom.
    /// </summary>
    static List<AppRow> AppRows(AppController app)
    {
        var s = app.Settings;
        // Keys compare case-insensitively, so "Notepad.exe" and "notepad.exe" share one row.
        var byExe = new Dictionary<string, AppRow>(StringComparer.OrdinalIgnoreCase);
        // These are the stored exe-to-path entries, used for icons and descriptions of apps that
        // are not running.
        var paths = s.AppPaths;             // exe → where it was seen, so a listed app can still show its icon
        // Builds a row from the stored path when that file still exists. The name comes from the
        // file's version-info description, or else from the exe name without extension, so
        // "notepad.exe" becomes "notepad".
        AppRow known(string exe, bool custom)
        {
            string? path = paths.TryGetValue(exe, out var p) && File.Exists(p) ? p : null;
            string? description = null;
            if (path is not null)
                try { description = FileVersionInfo.GetVersionInfo(path).FileDescription; } catch { }
            return new AppRow(exe, string.IsNullOrWhiteSpace(description) ? Path.GetFileNameWithoutExtension(exe) : description!, path, custom);
        }
        // Set when a running process reveals a new or different path, so AppPaths is written at
        // most once per build.
        bool pathsChanged = false;
        foreach (var p in System.Diagnostics.Process.GetProcesses())
        {
            try
            {
                // Skips this app itself and any process with no main window or an empty window
                // title, so background processes are not listed.
                if (p.Id == Environment.ProcessId || p.MainWindowHandle == 0 || string.IsNullOrEmpty(p.MainWindowTitle)) continue;
                var (exe, desc) = ProcessNames.Of((uint)p.Id);
                // Shell processes and exes that already have a row are skipped. With several
                // processes of one exe, the first one enumerated supplies the row.
                if (exe is null || shellProcesses.Contains(exe) || byExe.ContainsKey(exe)) continue;
                string? path = ProcessNames.PathOf((uint)p.Id);
                // A path is recorded when the exe has none stored or the stored one differs. This
                // lets the app keep its icon after it closes.
                if (path is not null && (!paths.TryGetValue(exe, out var stored) || stored != path)) { paths[exe] = path; pathsChanged = true; }
                // The description falls back to the exe name when none is available.
                byExe[exe] = new AppRow(exe, desc ?? exe, path, false);
            }
            catch { }
            finally { p.Dispose(); }
        }
        // The map is written back only when something changed.
        if (pathsChanged) s.AppPaths = paths;
        foreach (var exe in s.CustomApps)
            byExe[exe] = byExe.TryGetValue(exe, out var r) ? r with { Custom = true } : known(exe, true);
        foreach (var exe in s.ExcludedApps.Concat(s.EnterOffApps))
            if (!byExe.ContainsKey(exe)) byExe[exe] = known(exe, false);
        // Sorted by display name in the current culture, ignoring case.
        return byExe.Values.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>"Add App": lets the user pick programs (.exe files), merges them into the
    /// list, and remembers each one's file so its icon can be drawn. Returns whether anything was chosen.</summary>
    static bool AddApps(AppController app)
    {
        // Starts in Program Files and allows several .exe files to be picked at once.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = L.T("set.addAppTitle", "Choose apps to add"),
            Filter = L.T("set.addAppFilter", "Programs") + " (*.exe)|*.exe",
            Multiselect = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        };
        // A cancelled dialog returns false, and the caller then skips the refresh.
        if (dialog.ShowDialog() != true) return false;
        // The list and map are edited as local copies and then both assigned back.
        var s = app.Settings;
        var custom = s.CustomApps;
        var paths = s.AppPaths;
        foreach (var file in dialog.FileNames)
        {
            // Keys are the lowercased file name only. Two programs with the same file name in
            // different folders share one entry, and the last path picked is the one kept.
            string exe = Path.GetFileName(file).ToLowerInvariant();
            // An exe already in the list is not added twice, but its path is still updated.
            if (!custom.Contains(exe)) custom.Add(exe);
            paths[exe] = file;
        }
        s.AppPaths = paths;
        s.CustomApps = custom;
        // Only the count is logged, not the file names.
        Diag.Log($"apps: added {dialog.FileNames.Length} app(s)");
        return true;
    }

    static FrameworkElement AppIcon(string? path)
    {
        // A cached null means extraction already failed for this path, so the generic tile is used
        // without another attempt.
        ImageSource? image = null;
        if (path is not null && !icons.TryGetValue(path, out image))
        {
            try
            {
                // The System.Drawing icon is disposed at the end of this block, after its handle
                // has been copied into a WPF bitmap.
                using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
                if (icon is not null)
                {
                    // Converts the icon's handle into a WPF bitmap at 32×32 pixels, which is then
                    // displayed at 26 units.
                    image = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                        icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(32, 32));
                    // Freezing makes the bitmap read-only, so one cached instance can be shared by
                    // every Apps page built later.
                    image.Freeze();
                }
            }
            catch { }
            // The result is cached under its path even when it is null.
            icons[path] = image;
        }
        // With no path or no icon, a grey generic app tile of the same 26-unit size is shown.
        if (image is null) return DS.IconTile(DS.GApp, DS.Grey, 26);
        return new System.Windows.Controls.Image { Source = image, Width = 26, Height = 26 };
    }

    /// <summary>
    /// Lists the kept words with a Remove button each, and offers a text field that adds personal
    /// words.
    /// </summary>
    static FrameworkElement Words(AppController app, SettingsWindow w)
    {
        var s = app.Settings;
        // Flattens the language-to-words map into (language, word) pairs sorted by word. A word
        // kept in two languages appears twice.
        var words = s.KeptWords.SelectMany(p => p.Value.Select(word => (Lang: p.Key, Word: word)))
                               .OrderBy(x => x.Word, StringComparer.CurrentCulture).ToList();
        var list = new List<UIElement>();
        // With no words, the list shows only this caption and the note about removal is left out.
        if (words.Count == 0) list.Add(DS.Caption(L.T("set.keptEmpty", "No kept words yet."), 13));
        foreach (var (lang, word) in words)
        {
            // Remove deletes the word for this row's language only, then rebuilds the page.
            var remove = DS.BigButton(L.T("set.remove", "Remove"), DS.GRemove, false,
                                      () => { s.RemoveKeptWord(word, lang); w.Refresh(); }, minHeight: 28);
            list.Add(DS.Row(DS.HStack(8, DS.Text(word, 13, null, null, false), DS.Caption(L.Language(lang))), remove));
        }
        var input = new WpfTextBox
        {
            FontFamily = DS.Font, FontSize = 13, Padding = new Thickness(10, 6, 10, 6),
            Background = DS.FieldFill, Foreground = DS.Primary, BorderBrush = DS.Hairline, BorderThickness = new Thickness(1),
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Width = 300,
        };
        // Shared by the Add button and the Enter key.
        void add()
        {
            // A null separator splits on whitespace, and empty entries are dropped. "Acme  Zed"
            // adds two words, while an all-space entry adds nothing.
            var words = input.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // With nothing to add, the field keeps its text and the page is not refreshed.
            if (words.Length == 0) return;
            app.AddPersonalWords(words);
            // The field is cleared before the refresh.
            input.Text = "";
            w.Refresh();
        }
        var addButton = DS.BigButton(L.T("set.addWord", "Add"), DS.GAdd, prominent: true, add, minHeight: 30);
        // Return is marked handled so the key press stops at the text box once the word is added.
        input.KeyDown += (_, e) => { if (e.Key == Key.Return) { e.Handled = true; add(); } };
        DS.AutomationName(input, L.T("set.addWordField", "Word to keep as typed"));
        // The note about rechecking appears only under a non-empty list.
        if (words.Count > 0) list.Add(DS.Caption(L.T("set.removeLater", "Removed words are checked again the next time LayoutFix starts.")));
        return Page(
            DS.Section(null, DS.SwitchRow(L.T("set.rememberKept", "Remember words I keep unchanged"),
                                          s.RememberKept, v => s.RememberKept = v)),
            DS.Section(L.T("set.addWordTitle", "Add your own words"), DS.Row(input, addButton),
                       DS.Caption(L.T("set.addWordHelp", "Names, brands, slang — anything LayoutFix should always leave exactly as you type it."), 11.5)),
            DS.Section(L.T("set.keptList", "Never flagged again"), [.. list]));
    }
}
