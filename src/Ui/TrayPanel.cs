using System.Windows;
using System.Windows.Controls;
using LayoutFix.Core;

namespace LayoutFix.App.Ui;

/// <summary>The mini panel a left click on the tray icon opens: the state and its switch, the
/// shortcuts, this week's count and the ways into the rest. It sits above the tray and closes as soon
/// as it loses focus, like the system's own flyouts.</summary>
public sealed class TrayPanel : Window
{
    private readonly AppController app;
    private readonly PowerPill pill;

    public TrayPanel(AppController app)
    {
        this.app = app;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Width = 360;
        SizeToContent = SizeToContent.Height;
        Background = DS.WindowBackground;
        FontFamily = DS.Font;
        Title = "LayoutFix";

        pill = new PowerPill(app.State, app.TogglePaused);
        int week = app.Settings.FixedWordsInLast(7);
        // Each button closes the panel first, so the window it opens comes up in front.
        Button Open(string title, string glyph, Action open) =>
            DS.BigButton(title, glyph, false, () => { Close(); open(); }, 32);
        var body = DS.VStack(12,
            DS.ShortcutChip(Hotkeys.Display(app.Settings.CorrectionHotkey), L.T("panel.convert", "Convert & switch")),
            DS.ShortcutChip(Hotkeys.Display(app.Settings.KeepHotkey), L.T("panel.keep", "Keep as typed")),
            DS.Caption(L.F("panel.week", "Words fixed in the last 7 days: %d", week), 12),
            DS.HStack(8,
                Open(L.T("panel.settings", "Settings"), DS.GSettings, () => app.ShowSettings(SettingsPage.General)),
                Open(L.T("menu.practice", "Practice Area"), DS.GKeyboard, app.ShowPractice),
                Open(L.T("panel.about", "About"), DS.GInfo, app.ShowAbout)));
        body.Margin = new Thickness(16);
        var header = DS.BrandHeader("LayoutFix", AppController.VersionLine, pill, 40);
        DockPanel.SetDock(header, Dock.Top);
        var layout = new DockPanel();
        layout.Children.Add(header);
        layout.Children.Add(body);
        Content = new Border { BorderBrush = DS.Hairline, BorderThickness = new Thickness(1), Child = layout };

        app.StateChanged += Refresh;
        Closed += (_, _) => app.StateChanged -= Refresh;
        Deactivated += (_, _) => { if (IsVisible) Close(); };
        Loaded += (_, _) =>
        {
            // The tray is at the bottom right on most desktops; the working area already leaves
            // the taskbar out wherever it is.
            var area = SystemParameters.WorkArea;
            Left = area.Right - ActualWidth - 12;
            Top = area.Bottom - ActualHeight - 12;
        };
    }

    private void Refresh() => pill.Update(app.State);
}
