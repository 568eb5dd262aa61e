using System.Windows;
using System.Windows.Controls;

namespace LayoutFix.App.Ui;

/// <summary>About LayoutFix: the version and what changed in it, and in the versions before.</summary>
public sealed class AboutWindow : Window
{
    public AboutWindow()
    {
        Title = L.T("menu.about", "About LayoutFix");
        Width = 520;
        Height = 560;
        ResizeMode = ResizeMode.CanResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = DS.WindowBackground;
        FontFamily = DS.Font;
        Icon = AppController.WindowIcon;
        var header = DS.BrandHeader("LayoutFix", AppController.VersionLine);
        DockPanel.SetDock(header, Dock.Top);
        var layout = new DockPanel();
        layout.Children.Add(header);
        layout.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(20),
            Content = WhatsNew.Panel(),
        });
        Content = layout;
    }
}
