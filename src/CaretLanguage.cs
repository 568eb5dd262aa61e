using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LayoutFix.App.Ui;
using LayoutFix.Windows;

namespace LayoutFix.App;

/// <summary>
/// The small keyboard-language label (EN, עב, РУ, ع) shown by the text caret for a moment when the
/// foreground layout changes or focus moves to another text field. Windows sends no event for a layout
/// change in another app, so the foreground layout is looked at a few times a second.
/// </summary>
internal sealed class CaretLanguage : Window
{
    private const int WS_EX_TRANSPARENT = 0x20;
    private readonly SettingsStore settings;
    private readonly Func<IEnumerable<WindowsKeyboardLayout>> layouts;
    private readonly TextBlock label = DS.Text("", 12, FontWeights.Bold, Brushes.White, wrap: false);
    private readonly System.Windows.Threading.DispatcherTimer hide = new() { Interval = TimeSpan.FromSeconds(1.2) };
    private string? lastId;

    public CaretLanguage(SettingsStore settings, Func<IEnumerable<WindowsKeyboardLayout>> layouts)
    {
        this.settings = settings;
        this.layouts = layouts;
        // Clicks pass through the label to the field under it.
        MessageWindow.Float(this, MessageWindow.WS_EX_NOACTIVATE | WS_EX_TRANSPARENT);
        Content = new Border { Background = DS.BrandBrush, CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 1, 6, 2), Child = label };
        hide.Tick += (_, _) => { hide.Stop(); Hide(); };
        var poll = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        poll.Tick += (_, _) =>
        {
            string? id = WindowsKeyboardLayout.CurrentId();
            if (id == lastId) return;
            // The first reading is where things start, not a change.
            bool changed = lastId is not null;
            lastId = id;
            if (changed) Flash();
        };
        poll.Start();
    }

    /// <summary>Shows the label by the caret, if the setting is on and the focused app shows a caret.</summary>
    public void Flash()
    {
        if (!settings.CaretLanguage || MessageWindow.CaretPoint() is not { } caret) return;
        string? id = WindowsKeyboardLayout.CurrentId();
        string? code = layouts().FirstOrDefault(l => l.Id == id)?.LanguageCode;
        if (code is null) return;
        label.Text = code switch { "he" => "עב", "ru" => "РУ", "ar" => "ع", _ => code.ToUpperInvariant() };
        if (!IsVisible) Show();
        UpdateLayout();
        Native.SetWindowPos(new System.Windows.Interop.WindowInteropHelper(this).Handle, Native.HWND_TOPMOST, caret.X, caret.Y + 4, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
        hide.Stop();
        hide.Start();
    }
}
