/*
 * Shows a translation result in a frameless, always-on-top card that opens near the mouse without
 * taking focus. The constructor builds the card and a 45-second dismiss timer, and on
 * SourceInitialized it stores the native handle and adds extended window styles. ShowResult fills
 * the text and restarts the timer; on a first show it also calls PlaceNearMouse, which needs that
 * handle and the laid-out size. Every dismissal calls Hide rather than Close, so one instance can
 * be reused and a visible window keeps the spot the user dragged it to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using LayoutFix.App.Ui;

namespace LayoutFix.App;

// A small popup window that holds the result of a selection translation. It is frameless,
// transparent, topmost and never takes focus, so the user can read a long translation while continuing
// to work. It is dismissed by Escape, the close button, or its own timer.
internal sealed class TranslationWindow : Window
{
    private readonly TextBlock title;
    private readonly TextBlock detail;
    private readonly TextBox body;
    private readonly System.Windows.Threading.DispatcherTimer hideTimer;
    /// <summary>
    /// Native handle; it stays 0 until SourceInitialized, and PlaceNearMouse does nothing while it
    /// is 0.
    /// </summary>
    private IntPtr hwnd = 0;

    public TranslationWindow()
    {
        // Opt out of the ambient theme; the card uses its own palette.
        ThemeMode = ThemeMode.None;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        Topmost = true;
        ShowActivated = false;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        // The card has a fixed width, so only the height follows the content, and the body stops
        // growing at its MaxHeight.
        SizeToContent = SizeToContent.WidthAndHeight;
        Title = L.T("tr.title", "Translate");
        FontFamily = DS.Font;

        // ---- Card ----
        title = DS.Text("", 13, FontWeights.SemiBold, null, true);
        var icon = DS.Glyph(DS.GTranslate, 14, DS.B(DS.BrandBottom));
        icon.Margin = new Thickness(0, 0, 8, 0);
        var closeBtn = DS.FlatButton(DS.Glyph(DS.GQuit, 10, DS.Secondary), System.Windows.Media.Brushes.Transparent, DS.Tint(0.08), Hide, new CornerRadius(6), new Thickness(6));
        closeBtn.ToolTip = L.T("tr.closeWin", "Close");
        DS.AutomationName(closeBtn, L.T("tr.closeWin", "Close"));
        closeBtn.VerticalAlignment = VerticalAlignment.Top;

        var dock = new DockPanel { Background = System.Windows.Media.Brushes.Transparent, Cursor = System.Windows.Input.Cursors.SizeAll };
        DockPanel.SetDock(icon, Dock.Left);
        DockPanel.SetDock(closeBtn, Dock.Right);
        dock.Children.Add(icon);
        dock.Children.Add(closeBtn);
        dock.Children.Add(title);
        // DragMove throws InvalidOperationException if the left button is no longer down, so the
        // failure is swallowed instead of escaping the handler.
        dock.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) { try { DragMove(); } catch (InvalidOperationException) { } } };

        // A read-only TextBox rather than a TextBlock, so long text scrolls past 220 units and can
        // still be selected and copied.
        body = new TextBox
        {
            IsReadOnly = true,
            IsReadOnlyCaretVisible = false,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            FontFamily = DS.Font,
            FontSize = 13.5,
            Foreground = DS.Primary,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            MaxHeight = 220,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        DS.AutomationName(body, L.T("tr.title", "Translate"));

        detail = DS.Caption("", 11);

        var card = new Border
        {
            Width = 380,
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(14),
            Background = DS.CardFill,
            BorderBrush = DS.Hairline,
            BorderThickness = new Thickness(1),
            Child = DS.VStack(10, dock, body, detail),
            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 6, Direction = 270, Opacity = 0.25, Color = System.Windows.Media.Colors.Black },
        };

        // The outer padding gives the drop shadow room inside the transparent window; without it
        // the blur would be clipped at the window edge.
        Content = new Border { Padding = new Thickness(18), Child = card };

        // Auto-dismiss after a generous time.
        hideTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(45) };
        // Hide is used here too, so an expired window can be shown again by ShowResult.
        hideTimer.Tick += (_, _) => { hideTimer.Stop(); Hide(); };
        // A closed window can't be hidden, so its countdown ends with it.
        Closed += (_, _) => hideTimer.Stop();

        // The window is shown without activation, so Escape only reaches it once the user has
        // clicked into it.
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Hide(); };
        SourceInitialized += (_, _) =>
        {
            hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var ex = (int)Windows.Native.GetWindowLongPtr(hwnd, Windows.Native.GWL_EXSTYLE);
            // WS_EX_TOOLWINDOW keeps the popup out of the Alt+Tab list, and WS_EX_TOPMOST is set
            // again at the native level.
            Windows.Native.SetWindowLongPtr(hwnd, Windows.Native.GWL_EXSTYLE, new IntPtr(ex | Windows.Native.WS_EX_TOPMOST | Windows.Native.WS_EX_TOOLWINDOW));
        };
    }

    // Shows the result. When the window was already visible we keep its position; otherwise we drop it
    // just below the mouse, nudged so it stays on the current monitor's working area.
    public void ShowResult(string text, string titleText, string? detailText, bool rightToLeft)
    {
        title.Text = titleText;
        body.Text = text;
        body.FlowDirection = rightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        body.TextAlignment = TextAlignment.Left;
        detail.Text = detailText;
        // Collapsing the caption when there is no detail text removes its row instead of leaving
        // an empty line.
        detail.Visibility = string.IsNullOrEmpty(detailText) ? Visibility.Collapsed : Visibility.Visible;

        // This is read before Show, because afterwards IsVisible would always be true and the
        // window would jump on every update.
        bool firstShow = !IsVisible;
        if (firstShow) Show();
        // Forces a layout pass so the window rect read by PlaceNearMouse matches the size for the
        // new text.
        UpdateLayout();
        if (firstShow) PlaceNearMouse();
        // Stopping first resets the countdown, so the 45 seconds run from the latest result.
        hideTimer.Stop();
        hideTimer.Start();
    }

    private void PlaceNearMouse()
    {
        Windows.Native.RECT rect = default;
        Windows.Native.POINT p = default;
        // Positions use physical pixels from GetWindowRect and GetCursorPos, which is the same
        // unit as the Forms working area.
        if (hwnd == 0 || !Windows.Native.GetWindowRect(hwnd, ref rect) || !Windows.Native.GetCursorPos(ref p)) return;
        var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(p.X, p.Y)).WorkingArea;
        int margin = 12;
        var left = screen.Left + margin;
        var top = screen.Top + margin;
        // Centres the window on the cursor horizontally. For a 1920-pixel work area, a 416-pixel
        // window and the cursor at x=1900: 1900-208=1692 is clamped to 1920-416-12=1492. Math.Max
        // keeps the upper bound from falling below the lower one on a small screen, since
        // Math.Clamp throws when min exceeds max.
        int x = Math.Clamp(p.X - rect.Width / 2, left, Math.Max(left, screen.Right - rect.Width - margin));
        // Places the window 24 pixels below the cursor. If the bottom would run past the work
        // area, it moves up so the bottom stays 12 pixels clear.
        int y = Math.Clamp(p.Y + 24, top, Math.Max(top, screen.Bottom - rect.Height - margin));
        // SWP_NOSIZE keeps the size from layout, and SWP_NOACTIVATE keeps focus in the user's
        // application.
        Windows.Native.SetWindowPos(hwnd, Windows.Native.HWND_TOPMOST, x, y, 0, 0, Windows.Native.SWP_NOSIZE | Windows.Native.SWP_NOACTIVATE);
    }
}
