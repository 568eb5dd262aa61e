using LayoutFix.Windows;

namespace LayoutFix.App;

/// <summary>
/// Owns the translation result window, created on first use. A failure is
/// logged and the window closed and dropped, because this is reached from a hotkey with
/// no caller left to show a message.
/// </summary>
internal sealed class TranslationPanel
{
    TranslationWindow? window;

    public void Show(string text, string title, string? detail, bool rightToLeft)
    {
        try
        {
            // The window is created on first use and reused afterwards.
            window ??= new TranslationWindow();
            window.ShowResult(text, title, detail, rightToLeft);
        }
        catch (Exception e)
        {
            Diag.Log("translation window failed: " + e.GetType().Name);
            // Closing and dropping the window means the next Show builds a new one instead of
            // reusing one that failed, and leaves no hidden window behind.
            window?.Close();
            window = null;
        }
    }

    public void Hide() => window?.Hide();
}
