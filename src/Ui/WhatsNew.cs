namespace LayoutFix.App.Ui;

using System.Windows;
using System.Windows.Controls;

public static class WhatsNew
{
    /// <summary>
    /// The entry whose Version string equals AppController.Version exactly, or null when the
    /// running build has no release note. The version text in Entries must therefore match that
    /// string character for character.
    /// </summary>
    public static Entry? Current => Entries.FirstOrDefault(e => e.Version == AppController.Version);

    public static UIElement Panel()
    {
        // Without an entry for the running version, the newest note is shown instead, since
        // Entries is kept newest first. An empty Entries would throw here.
        Entry shown = Current ?? Entries[0];
        // The title fills the %@ placeholder with the version, e.g. "What's new in 0.4.14".
        var content = DS.VStack(10, DS.HStack(8, DS.Glyph(DS.GRocket, 13, DS.B(DS.BrandTop)),
            DS.Text(L.F("new.title", "What's new in %@", shown.Version), 13.5, FontWeights.SemiBold)), Bullets(shown.Items));
        // Every other entry, in list order. So when the running version is older than Entries[0],
        // newer notes also appear under "Earlier versions". Record equality compares Items by
        // array reference, so only the shown entry itself is left out.
        List<Entry> earlier = [.. Entries.Where(e => e != shown)];
        // With a single entry there is nothing earlier, and no empty expander is added.
        if (earlier.Count > 0)
        {
            var list = DS.VStack(8);
            foreach (Entry e in earlier)
            {
                list.Children.Add(DS.Text(e.Version, 11.5, FontWeights.SemiBold, DS.Secondary, true));
                list.Children.Add(Bullets(e.Items));
            }
            // Keeps the earlier notes from touching the expander header.
            list.Margin = new Thickness(0, 6, 0, 0);
            // Collapsed at first, so only the shown version's bullets are open.
            content.Children.Add(new Expander
            {
                Header = DS.Text(L.T("new.earlier", "Earlier versions"), 12, null, null, true), Content = list, IsExpanded = false,
            });
        }
        return DS.Card(content);
    }

    /// <summary>
    /// One row per item, in the given order. An empty sequence gives an empty panel.
    /// </summary>
    private static UIElement Bullets(IEnumerable<string> items)
    {
        var panel = DS.VStack(5);
        foreach (string item in items)
        {
            TextBlock dot = DS.Text("•", 12.5, null, DS.B(DS.BrandTop));
            dot.Margin = new Thickness(0, 0, 7, 0);
            // Top alignment keeps the dot beside the first line when a long item wraps.
            dot.VerticalAlignment = VerticalAlignment.Top;
            var row = new DockPanel();
            DockPanel.SetDock(dot, Dock.Left);
            row.Children.Add(dot);
            // Added last so the DockPanel's last-child fill gives the text the width beside the
            // dot. It then wraps beside the dot, not under it.
            row.Children.Add(DS.Text(item, 12.5, null, wrap: true));
            panel.Children.Add(row);
        }
        return panel;
    }

    // The release notes — one entry per version, newest first.
    public static readonly Entry[] Entries =
    [
        new(
            "0.4.14",
            [
                L.T("new.win.0.4.14.a", "Hebrew abbreviations typed in the English layout are fixed: “,b”l” becomes “תנ״ך”, “mv”k” becomes “צה״ל”, and “,bl” becomes “תנך”."),
                L.T("new.win.0.4.14.b", "A short reply typed in the wrong layout is fixed too, even when its letters happen to spell a rare English word (“fi” → “כן”, “ak” → “של”)."),
            ]),
        new(
            "0.4.13",
            [
                L.T("new.win.0.4.13.a", "Every pop-up message has a “Don't show this kind of message again” box. Tick it and that kind stays hidden; Settings › General lists every kind of message so you can turn each one on or off."),
                L.T("new.win.0.4.13.b", "Improve Text: press Ctrl+Alt+I while editing and the selected text, or the whole field, is rewritten clearly by the AI service you choose in Settings › AI Service."),
                L.T("new.win.0.4.13.c", "Translate: select text and press Ctrl+Alt+T to replace it with its translation, and press again to bring back the original."),
            ]),
        new(
            "0.4.12",
            [
                L.T("new.win.0.4.12.a", "A name right after a fixed English word stays as you typed it when the next Hebrew word is fixed (“ל Dana Ross מחברת”)."),
                L.T("new.win.0.4.12.b", "With “switch the keyboard after a correction” on, the keyboard switches together with the correction, so the next word comes out right."),
                L.T("new.win.0.4.12.c", "More slang, company names and everyday expressions are recognized in Hebrew, English, Russian and Arabic (פדיחה, אשכרה, gonna, GitHub, Ютуб)."),
                L.T("new.win.0.4.12.d", "LayoutFix learns your words: undo a correction with Ctrl+Z, or delete it and type the word again, and it stays as you typed it from now on. You can also add words yourself in Settings › Kept Words."),
                L.T("new.win.0.4.12.e", "Report a wrong correction in one click from the tray menu. You see exactly what is sent — just the word and what LayoutFix made of it — and can keep the word as typed."),
                L.T("new.win.0.4.12.f", "A small label next to the cursor shows the keyboard language whenever it changes or you click into a new field."),
                L.T("new.win.0.4.12.g", "Caps Lock left on by mistake is fixed as you type (tHIS → This), and so are two capitals at the start of a word (HEllo → Hello)."),
                L.T("new.win.0.4.12.h", "See how many words LayoutFix fixed this week and the time it saved you, in the tray panel, with a short summary once a week."),
            ]),
        new(
            "0.4.11",
            [
                L.T("new.win.0.4.11.a", "Hebrew abbreviations with a quote mark, like “רצ״ב” and “צה״ל”, stay in Hebrew after English text."),
            ]),
        new(
            "0.4.10",
            [
                L.T("new.win.0.4.10.a", "An email or web address fixed inside a Hebrew sentence keeps your keyboard in Hebrew, even with “switch the keyboard after a correction” on."),
            ]),
        new(
            "0.4.9",
            [
                L.T("new.win.0.4.9.a", "Back to Hebrew after a few English words: the whole Hebrew phrase is corrected, including everyday words like “אני” (“the sun is on אני לא מצליח”)."),
                L.T("new.win.0.4.9.b", "“pdf” typed on the Hebrew keyboard becomes pdf, and the Hebrew word after it stays Hebrew; common tech words like json, docx and wifi are recognized too."),
                L.T("new.win.0.4.9.c", "When LayoutFix sets a paragraph’s direction in Word, the keyboard stays as it was, and keys you type meanwhile come out in order."),
            ]),
        new(
            "0.4.8",
            [
                L.T("new.win.0.4.8.a", "Hebrew words right after an email address or an English word stay in Hebrew (“dana@mail.example וגם אני רוצה”)."),
            ]),
        new(
            "0.4.7",
            [
                L.T("new.win.0.4.7.a", "In Word, a paragraph that LayoutFix starts in Hebrew becomes a right-to-left paragraph, so sentences with an email address or English words read in the right order."),
            ]),
        new(
            "0.4.6",
            [
                L.T("new.win.0.4.6.a", "In Word, Hebrew sentences now read in the order you typed them, from the very first word, also around an email address or English words."),
                L.T("new.win.0.4.6.b", "A Hebrew word typed on the English keyboard after English text is now recognized even when its letters also spell a rare English word (“udo” → “וגם”)."),
            ]),
        new(
            "0.4.5",
            [
                L.T("new.win.0.4.5.a", "In Word, a single corrected Hebrew word in an English sentence is typed with the Hebrew keyboard too, so the words that follow stay in order."),
            ]),
        new(
            "0.4.4",
            [
                L.T("new.win.0.4.4.a", "In Word and other apps that follow the keyboard's language, a corrected Hebrew word now stays in place: the sentence continues after it, and the keyboard stays on Hebrew."),
            ]),
        new(
            "0.4.3",
            [
                L.T("new.win.0.4.3.a", "Remote diagnostics: with the LayoutFix diagnostics agent installed and paired, problems can be looked into from the developer's Mac as they happen."),
                L.T("new.win.0.4.3.b", "Keyboard diagnostics run only after you approve them, show a red indicator with a Stop button, and end by themselves."),
            ]),
        new(
            "0.4.2",
            [
                L.T("new.win.0.4.2.b", "Fixed: in the Windows 11 Notepad a corrected word could arrive as one repeated letter (“test” → “tttt”, “gmail.com” → “gmail.mmm”)."),
                L.T("new.win.0.4.2.a", "When your free trial hasn't started (or has ended) and you type, a message says LayoutFix is off and how to turn it on."),
            ]),
        new(
            "0.4.1",
            [
                L.T("new.win.0.4.1.a", "Opening a new LayoutFix while an older version is still running now closes the older one and starts the new version."),
            ]),
        new(
            "0.4.0",
            [
                L.T("new.win.0.4.0.a", "Fixed: a corrected word could be typed as repeated letters (“hhhhhhh”) in the new Notepad."),
                L.T("new.win.0.4.0.b", "Web addresses and emails typed in the wrong layout are fixed too: www.google.com, shop.example, name@gmail.com."),
                L.T("new.win.0.4.0.c", "A one-letter Hebrew word (ב, ו, ה) stays Hebrew, and switching language mid-sentence no longer changes the word before it."),
                L.T("new.win.0.4.0.d", "Your LayoutFix account: a 7-day free trial, then a yearly subscription — the same account works on Mac and Windows."),
                L.T("new.win.0.4.0.e", "Automatic updates from the LayoutFix website: install automatically or ask first (Settings › Updates)."),
                L.T("new.win.0.4.0.f", "About LayoutFix shows what's new in each version."),
            ]),
        new(
            "0.3.0",
            [
                L.T("new.win.0.3.0.a", "Settings window, tray panel, Practice Area and About."),
                L.T("new.win.0.3.0.b", "One language with English, chosen in Languages & Layouts, and a switch for the pop-up messages."),
            ]),
    ];

    /// <summary>
    /// Items holds already localized strings. Version is compared as text, not parsed, so "0.4.10"
    /// and "0.4.1" never match each other.
    /// </summary>
    public sealed record Entry(string Version, string[] Items);
}
