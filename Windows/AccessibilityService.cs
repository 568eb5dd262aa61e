using System.Collections.Concurrent;
using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace LayoutFix.Windows;

/// <summary>What the focused element holds, as UI Automation reports it. Null members are not known.</summary>
public sealed class FieldText
{
    /// <summary>A password field; nothing else is read from it.</summary>
    public bool Password { get; set; }
    /// <summary>A control the user types text into (an edit box or a document).</summary>
    public bool TypingField { get; set; }
    /// <summary>Whether the text can't be edited; null when the field doesn't say.</summary>
    public bool? ReadOnly { get; set; }
    /// <summary>The field's whole text.</summary>
    public string? Value { get; set; }
    /// <summary>The selected text, empty when nothing is selected.</summary>
    public string? Selection { get; set; }
    /// <summary>Whether the field reports its selection, so an empty Selection really means none.</summary>
    public bool SelectionKnown { get; set; }
}

/// <summary>Reads and edits the focused element through UI Automation, on a thread of its own: a call
/// into a hung app can block for seconds, and UI Automation must not be called on the thread that
/// owns this program's windows.</summary>
public sealed class AccessibilityService
{
    private readonly BlockingCollection<Action> work = new();

    /// <summary>Starts the service's STA thread.</summary>
    public AccessibilityService()
    {
        var thread = new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) a(); })
        { IsBackground = true, Name = "UI Automation" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>Runs <paramref name="work"/> on the service's thread after <paramref name="delayMs"/>
    /// (time for a paste to land) and returns its answer, or <paramref name="fallback"/> when it fails or
    /// hasn't answered within <paramref name="timeoutMs"/>, counted from this call.</summary>
    public async Task<T> RunAsync<T>(Func<T> work, T fallback = default!, int timeoutMs = 3000, int delayMs = 0)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        this.work.Add(() =>
        {
            // Work queued behind a hung call is dropped once its caller has given up, so a late
            // ReplaceWholeValue can't change a field after the user was told it didn't.
            if (done.Task.IsCompleted) return;
            try
            {
                if (delayMs > 0) Thread.Sleep(delayMs);
                done.TrySetResult(work());
            }
            catch (Exception e)
            {
                // UI Automation throws whatever the target app's provider throws (element gone, not
                // available, COM errors); each one simply means "can't be read".
                Diag.Log("accessibility: " + e.GetType().Name, dedupe: true);
                done.TrySetResult(fallback);
            }
        });
        if (await Task.WhenAny(done.Task, Task.Delay(timeoutMs)) != done.Task) done.TrySetResult(fallback);
        return await done.Task;
    }

    /// <summary>The focused element, or null when nothing has focus or it can't be read.</summary>
    public static FieldText? ReadField()
    {
        if (AutomationElement.FocusedElement is not { } e) return null;
        AutomationElement.AutomationElementInformation info = e.Current;
        var field = new FieldText
        {
            Password = info.IsPassword,
            TypingField = info.ControlType == ControlType.Edit || info.ControlType == ControlType.Document,
        };
        if (field.Password) return field;
        TextPattern? text = Pattern<TextPattern>(e, TextPattern.Pattern);
        if (Pattern<ValuePattern>(e, ValuePattern.Pattern) is { } value) field.ReadOnly = value.Current.IsReadOnly;
        if (text is not null)
        {
            field.ReadOnly ??= text.DocumentRange.GetAttributeValue(TextPattern.IsReadOnlyAttribute) as bool?;
            field.Selection = Selected(text);
            field.SelectionKnown = true;
        }
        field.Value = TextOf(e);
        return field;
    }

    /// <summary>Waits up to <paramref name="timeoutMs"/> for the focused field to contain the text (a
    /// paste landing). Null when the field can't be read.</summary>
    public static bool? WaitForText(string text, int timeoutMs)
    {
        string wanted = Plain(text);
        long end = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            if (Focused() is not { } e || TextOf(e) is not { } now) return null;
            if (Plain(now).Contains(wanted, StringComparison.Ordinal)) return true;
            if (Environment.TickCount64 >= end) return false;
            Thread.Sleep(100);
        }
    }

    /// <summary>Selects the text just before the caret when it is <paramref name="text"/>, so the user
    /// sees what a paste put in.</summary>
    public static void SelectBeforeCaret(string text)
    {
        if (Focused() is not { } e || Pattern<TextPattern>(e, TextPattern.Pattern) is not { } tp) return;
        TextPatternRange[] selection = tp.GetSelection();
        if (selection.Length == 0) return;
        TextPatternRange caret = selection[0].Clone();
        caret.MoveEndpointByRange(TextPatternRangeEndpoint.Start, caret, TextPatternRangeEndpoint.End);
        string wanted = Plain(text);
        // Fields count a line break as one character or as two (CR LF), so both lengths are tried.
        foreach (int length in new[] { wanted.Length, wanted.Replace("\n", "\r\n").Length }.Distinct())
        {
            TextPatternRange range = caret.Clone();
            range.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, -length);
            if (Plain(range.GetText(-1)) == wanted) { range.Select(); return; }
        }
    }

    /// <summary>Whether the selection is still <paramref name="original"/>; null when it can't be read.</summary>
    public static bool? SelectionIs(string original) =>
        Focused() is { } e && Pattern<TextPattern>(e, TextPattern.Pattern) is { } tp ? Plain(Selected(tp)) == Plain(original) : null;

    /// <summary>Whether the field's whole text is still <paramref name="original"/>; null when it can't be read.</summary>
    public static bool? FieldIs(string original) =>
        Focused() is { } e && TextOf(e) is { } now ? Plain(now) == Plain(original) : null;

    /// <summary>Selects the focused field's whole text; false when the field can't do that.</summary>
    public static bool SelectAllFocused()
    {
        if (Focused() is not { } e || Pattern<TextPattern>(e, TextPattern.Pattern) is not { } tp) return false;
        tp.DocumentRange.Select();
        return true;
    }

    /// <summary>Sets the field's text to <paramref name="replacement"/>, only while it is still exactly
    /// <paramref name="original"/>; true when the field then holds the replacement.</summary>
    public static bool ReplaceWholeValue(string original, string replacement)
    {
        if (Focused() is not { } e || Pattern<ValuePattern>(e, ValuePattern.Pattern) is not { } vp || vp.Current.IsReadOnly) return false;
        if (FieldIs(original) != true) return false;
        // CR LF, because classic edit controls show a bare line feed as no break at all.
        vp.SetValue(Plain(replacement).Replace("\n", "\r\n"));
        return FieldIs(replacement) == true;
    }

    // The focused element, unless it is a password field: none of these helpers read or write one.
    private static AutomationElement? Focused() =>
        AutomationElement.FocusedElement is { } e && !e.Current.IsPassword ? e : null;

    private static T? Pattern<T>(AutomationElement e, AutomationPattern pattern) where T : BasePattern =>
        e.TryGetCurrentPattern(pattern, out object p) ? (T)p : null;

    // The text pattern's document comes first: a browser page's value pattern holds its address, not
    // its text.
    private static string? TextOf(AutomationElement e) =>
        Pattern<TextPattern>(e, TextPattern.Pattern)?.DocumentRange.GetText(-1)
        ?? Pattern<ValuePattern>(e, ValuePattern.Pattern)?.Current.Value;

    private static string Selected(TextPattern tp) => string.Concat(tp.GetSelection().Select(r => r.GetText(-1)));

    // Line breaks in one form, since fields store CR, LF or CR LF for the same text.
    private static string Plain(string s) => s.Replace("\r\n", "\n").Replace('\r', '\n');
}
