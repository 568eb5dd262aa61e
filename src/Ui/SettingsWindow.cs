using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LayoutFix.App.Ui;

/// <summary>The Settings window: the pages in a sidebar on the left, the chosen page on the right.
/// One window serves every page; Show switches it, Refresh rebuilds the page after a change.</summary>
public sealed class SettingsWindow : Window
{
    private readonly AppController app;
    private readonly StackPanel sidebar = DS.VStack(2);
    private readonly ScrollViewer scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(24, 20, 24, 24) };
    private SettingsPage page;

    /// <summary>The order of the sidebar: the program first, then its features, then the app itself.</summary>
    private static readonly SettingsPage[] order =
    [
        SettingsPage.General, SettingsPage.LayoutFix, SettingsPage.Languages, SettingsPage.Enter, SettingsPage.Shortcuts,
        SettingsPage.Apps, SettingsPage.Words, SettingsPage.Improve, SettingsPage.Translate, SettingsPage.AiService,
        SettingsPage.Account, SettingsPage.Updates,
    ];

    public SettingsWindow(AppController app)
    {
        this.app = app;
        Title = L.T("menu.settings.title", "LayoutFix Settings");
        Width = 920;
        Height = 700;
        MinWidth = 760;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = DS.WindowBackground;
        FontFamily = DS.Font;
        Icon = AppController.WindowIcon;

        var side = new Border
        {
            Width = 230,
            Background = DS.SidebarFill,
            BorderBrush = DS.Hairline,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Padding = new Thickness(10, 14, 10, 14),
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = sidebar },
        };
        var layout = new DockPanel();
        DockPanel.SetDock(side, Dock.Left);
        layout.Children.Add(side);
        layout.Children.Add(scroll);
        Content = layout;
    }

    public static string PageTitle(SettingsPage page) => page switch
    {
        SettingsPage.General => L.T("page.general", "General"),
        SettingsPage.Account => L.T("page.account", "Account"),
        SettingsPage.Updates => L.T("page.updates", "Updates"),
        SettingsPage.Shortcuts => L.T("page.shortcuts", "Shortcuts"),
        SettingsPage.LayoutFix => "LayoutFix",
        SettingsPage.Languages => L.T("page.languages", "Languages & Layouts"),
        SettingsPage.Enter => L.T("page.enter", "Enter Protection"),
        SettingsPage.Apps => L.T("page.apps", "Apps"),
        SettingsPage.Improve => L.T("imp.title", "Improve Text"),
        SettingsPage.Translate => L.T("tr.title", "Translate"),
        SettingsPage.AiService => L.T("page.aiService", "AI Service"),
        _ => L.T("page.words", "Kept Words"),
    };

    public static string Glyph(SettingsPage page) => page switch
    {
        SettingsPage.General => DS.GSettings,
        SettingsPage.Account => DS.GPerson,
        SettingsPage.Updates => DS.GSync,
        SettingsPage.Shortcuts => "\uE92E",
        SettingsPage.LayoutFix => DS.GKeyboard,
        SettingsPage.Languages => DS.GGlobe,
        SettingsPage.Enter => DS.GLock,
        SettingsPage.Apps => DS.GApps,
        SettingsPage.Improve => DS.GSparkle,
        SettingsPage.Translate => DS.GTranslate,
        SettingsPage.AiService => DS.GChip,
        _ => "\uE82D",
    };

    public static (Color Top, Color Bottom) Colors(SettingsPage page) => page switch
    {
        SettingsPage.General => DS.Grey,
        SettingsPage.Account => DS.Green,
        SettingsPage.Updates => DS.Sea,
        SettingsPage.Shortcuts => DS.Purple,
        SettingsPage.LayoutFix => DS.Brand,
        SettingsPage.Languages => DS.Green,
        SettingsPage.Enter => DS.Hot,
        SettingsPage.Apps => DS.Sea,
        SettingsPage.Improve => DS.Improve,
        SettingsPage.Translate => DS.Translate,
        SettingsPage.AiService => DS.AiService,
        _ => DS.Purple,
    };

    /// <summary>The page shown.</summary>
    public SettingsPage Page => page;

    /// <summary>Opens the window on the page, or brings it forward and switches to it.</summary>
    public void Show(SettingsPage page)
    {
        this.page = page;
        Build(keepScroll: false);
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Rebuilds the page shown, where it was scrolled to, after a change it depends on.</summary>
    public void Refresh() => Build(keepScroll: true);

    private void Build(bool keepScroll)
    {
        double offset = scroll.VerticalOffset;
        sidebar.Children.Clear();
        foreach (var p in order)
        {
            bool on = p == page;
            var label = DS.Text(PageTitle(p), 13, on ? FontWeights.SemiBold : FontWeights.Normal, wrap: false);
            var item = DS.FlatButton(DS.HStack(10, DS.IconTile(Glyph(p), Colors(p), 24), label),
                on ? DS.Tint(0.08) : Brushes.Transparent, DS.Tint(on ? 0.08 : 0.04), () => Show(p),
                new CornerRadius(8), new Thickness(8, 6, 8, 6));
            DS.AutomationName(item, PageTitle(p));
            sidebar.Children.Add(item);
        }
        var content = SettingsPages.Build(page, app, this);
        content.MaxWidth = 640;
        content.HorizontalAlignment = HorizontalAlignment.Left;
        scroll.Content = content;
        scroll.UpdateLayout();
        scroll.ScrollToVerticalOffset(keepScroll ? offset : 0);
    }
}
