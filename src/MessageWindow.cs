using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using LayoutFix.App.Ui;
using LayoutFix.Core;
using LayoutFix.Windows;

namespace LayoutFix.App;

/// <summary>The kinds of message in the order Settings › General lists them, with their labels and
/// the keys MutedPopups stores.</summary>
public static class HudKinds
{
    public static readonly HudKind[] SettingsOrder =
        [HudKind.Corrected, HudKind.Suggestion, HudKind.Blocked, HudKind.Unavailable, HudKind.Info, HudKind.Working];

    public static string SettingsLabel(HudKind kind) => kind switch
    {
        HudKind.Corrected => L.T("hudKind.corrected", "Corrections and finished actions"),
        HudKind.Suggestion => L.T("hudKind.suggestion", "Possible mistakes to confirm"),
        HudKind.Blocked => L.T("hudKind.blocked", "Enter held or not protected"),
        HudKind.Unavailable => L.T("hudKind.unavailable", "Things that couldn't be done"),
        HudKind.Info => L.T("hudKind.info", "Other information"),
        _ => L.T("hudKind.working", "Work in progress (Improve Text, Translate)"),
    };

    /// <summary>Stable keys: they are stored in settings.json, so they never follow the language.</summary>
    public static string Key(HudKind kind) => kind.ToString().ToLowerInvariant();

    /// <summary>The kind of message a notice of the engine shows as.</summary>
    public static HudKind Of(Notice n) => n switch
    {
        Notice.Corrected => HudKind.Corrected,
        Notice.Suggestion or Notice.Unresolved => HudKind.Suggestion,
        Notice.EnterBlocked or Notice.UnprotectedMistake or Notice.StillPresent or Notice.CorrectionFailed or Notice.LostTrack => HudKind.Blocked,
        Notice.CannotCorrectHere => HudKind.Unavailable,
        _ => HudKind.Info,
    };
}

/// <summary>
/// The small message shown near the text caret (else near the mouse): a headline, a detail line and the
/// "Don't show this kind of message again" box. Like the translation window it is frameless, topmost
/// and never takes focus, even when clicked, so typing goes on in the field underneath.
/// </summary>
internal sealed class MessageWindow : Window
{
    internal const int WS_EX_NOACTIVATE = 0x08000000;
    private readonly SettingsStore settings;
    private readonly TextBlock icon = DS.Glyph("", 15, DS.Primary);
    private readonly TextBlock headline = DS.Text("", 13, FontWeights.SemiBold);
    private readonly TextBlock detail = DS.Caption("", 11.5);
    private readonly CheckBox mute = new() { FontFamily = DS.Font, FontSize = 11, Foreground = DS.Secondary };
    private readonly System.Windows.Threading.DispatcherTimer hideTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private HudKind kind;
    /// <summary>0 until the window is first shown.</summary>
    private IntPtr hwnd => new System.Windows.Interop.WindowInteropHelper(this).Handle;

    public MessageWindow(SettingsStore settings)
    {
        this.settings = settings;
        Float(this, WS_EX_NOACTIVATE);
        FontFamily = DS.Font;

        mute.Content = L.T("hud.mute", "Don't show this kind of message again");
        mute.Checked += (_, _) =>
        {
            var muted = settings.MutedPopups;
            muted.Add(HudKinds.Key(kind));
            settings.MutedPopups = muted;
            Hide();
        };
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 1, 10, 0);
        var text = DS.VStack(4, headline, detail, mute);
        var row = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(text);
        // The margin leaves the drop shadow room inside the transparent window.
        Content = new Border
        {
            Padding = new Thickness(16),
            Child = new Border
            {
                MaxWidth = 380,
                Padding = new Thickness(14, 11, 14, 11),
                CornerRadius = new CornerRadius(12),
                Background = DS.CardFill,
                BorderBrush = DS.Hairline,
                BorderThickness = new Thickness(1),
                Child = row,
                Effect = new DropShadowEffect { BlurRadius = 20, ShadowDepth = 4, Direction = 270, Opacity = 0.22, Color = Colors.Black },
            },
        };
        hideTimer.Tick += (_, _) => { hideTimer.Stop(); Hide(); };
    }

    /// <summary>Makes a window a frameless, transparent popup that stays on top, out of Alt+Tab and
    /// the taskbar, and never takes focus; exStyle adds window styles to that.</summary>
    internal static void Float(Window w, int exStyle)
    {
        w.WindowStyle = WindowStyle.None;
        // WPF allows a transparent window only when WindowStyle is None.
        w.AllowsTransparency = true;
        w.Background = Brushes.Transparent;
        w.Topmost = true;
        w.ShowActivated = false;
        w.ShowInTaskbar = false;
        w.ResizeMode = ResizeMode.NoResize;
        w.SizeToContent = SizeToContent.WidthAndHeight;
        w.SourceInitialized += (_, _) =>
        {
            nint hwnd = new System.Windows.Interop.WindowInteropHelper(w).Handle;
            var ex = (int)Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE);
            Native.SetWindowLongPtr(hwnd, Native.GWL_EXSTYLE, new IntPtr(ex | Native.WS_EX_TOPMOST | Native.WS_EX_TOOLWINDOW | exStyle));
        };
    }

    /// <summary>Shows the message unless messages are off or this kind is muted. It replaces the one
    /// showing; a Working message stays until the next one, the others hide after a few seconds.</summary>
    public void Show(HudKind kind, string title, string? text)
    {
        if (!settings.ShowPopups || settings.MutedPopups.Contains(HudKinds.Key(kind))) return;
        this.kind = kind;
        (string glyph, Color color) = kind switch
        {
            HudKind.Corrected => (DS.GCheck, DS.Success),
            HudKind.Suggestion => (DS.GInfo, DS.BrandBottom),
            HudKind.Blocked => (DS.GWarning, DS.Warning),
            HudKind.Unavailable => (DS.GQuit, DS.Danger),
            HudKind.Working => (DS.GSync, DS.BrandBottom),
            _ => (DS.GInfo, DS.GreyBottom),
        };
        icon.Text = glyph;
        icon.Foreground = DS.B(color);
        headline.Text = title;
        detail.Text = text ?? "";
        detail.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        mute.IsChecked = false;
        if (!IsVisible) Show();
        UpdateLayout();
        Place();
        hideTimer.Stop();
        if (kind != HudKind.Working)
        {
            // A longer message stays up a little longer, so it can be read to the end.
            hideTimer.Interval = TimeSpan.FromSeconds(detail.Text.Length > 60 ? 7 : 5);
            hideTimer.Start();
        }
    }

    /// <summary>Below the caret of the focused field, or below the mouse when no caret can be read,
    /// kept on that monitor's working area. Device pixels throughout, so SetWindowPos places it.</summary>
    private void Place()
    {
        Native.RECT rect = default;
        if (hwnd == 0 || !Native.GetWindowRect(hwnd, ref rect)) return;
        Native.POINT p = default;
        if (CaretPoint() is { } caret) p = caret;
        else if (!Native.GetCursorPos(ref p)) return;
        var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(p.X, p.Y)).WorkingArea;
        int x = Math.Clamp(p.X - 16, screen.Left, Math.Max(screen.Left, screen.Right - rect.Width));
        int y = Math.Clamp(p.Y + 12, screen.Top, Math.Max(screen.Top, screen.Bottom - rect.Height));
        Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, x, y, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }

    /// <summary>The bottom-left of the text caret of the foreground window, in screen pixels, or null
    /// when the app doesn't show a system caret.</summary>
    internal static Native.POINT? CaretPoint()
    {
        var info = new Native.GUITHREADINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<Native.GUITHREADINFO>() };
        uint thread = Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out _);
        if (!Native.GetGUIThreadInfo(thread, ref info) || info.hwndCaret == 0) return null;
        var p = new Native.POINT { X = info.rcCaret.Left, Y = info.rcCaret.Bottom };
        return Native.ClientToScreen(info.hwndCaret, ref p) ? p : null;
    }
}
