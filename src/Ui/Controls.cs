namespace LayoutFix.App.Ui;

// The small shared controls: the tray power pill, the shortcut recorder shown on
// several pages, and the warning list that explains a shortcut that will not do
// what it looks like it does.

using System.Media;
using System.Runtime.InteropServices;
using LayoutFix.Core;
using LayoutFix.Windows;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

// The power pill in the panel's top-right corner. It is a plain Button inside, so
// it raises a real Invoke — which is what lets Narrator announce it and activate
// it.
public sealed class PowerPill : Button
{
    private readonly Border body;
    private readonly TextBlock glyph, label;
    private TrayState state;

    /// <summary>
    /// Clicking only calls toggle. The pill changes its look only when the owner calls Update with
    /// the new state.
    /// </summary>
    public PowerPill(TrayState state, Action toggle)
    {
        glyph = DS.Glyph(DS.GPower, 11, Brushes.White);
        label = DS.Text("", 12.5, FontWeights.SemiBold, Brushes.White);
        body = new()
        {
            CornerRadius = new CornerRadius(14), Padding = new Thickness(12, 5, 13, 6),
            BorderThickness = new(1),
            Child = DS.HStack(6, glyph, label),
        };
        // Drop the button's own chrome so only the pill shows.
        Style = null;
        OverridesDefaultStyle = true;
        Content = body;
        Template = DS.BareTemplate;
        Cursor = Cursors.Hand;
        Click += (_, _) => toggle();
        // Sets text, colours and the accessible name before the pill is first shown.
        Update(state);
    }

    /// <summary>
    /// Any state not listed below, including Active, takes the default arm: the success colour and
    /// the pause tip.
    /// </summary>
    public void Update(TrayState s)
    {
        state = s;
        (string title, string icon, Color color, string tip) = s switch
        {
            TrayState.Paused => (L.StatusPaused, DS.GPower, Colors.Gray, L.T("pill.resumeHelp", "Click to turn LayoutFix on")),
            TrayState.EnterHeld => (L.T("pill.blocked", "Enter held"), DS.GEnter, DS.Warning, L.T("pill.pauseHelp", "Click to pause LayoutFix")),
            TrayState.Unavailable => (L.T("pill.unavailable", "Unavailable"), DS.GWarning, DS.Danger, L.StatusNoHook),
            TrayState.Unlicensed => (L.T("pill.subscribe", "Subscribe"), DS.GRocket, DS.Warning, L.T("pill.accountHelp", "Click to open your LayoutFix account")),
            _ => (L.StatusActive, DS.GPower, DS.Success, L.T("pill.pauseHelp", "Click to pause LayoutFix")),
        };
        bool paused = s == TrayState.Paused;
        label.Text = title;
        glyph.Text = icon;
        // The paused pill has no coloured fill, so white text would not stand out on the light
        // tint.
        label.Foreground = glyph.Foreground = paused ? DS.Secondary : Brushes.White;
        // Alpha 242 to 199 runs from about 95% to 78% opacity of the state colour, top to bottom.
        body.Background = paused ? DS.Tint(0.08) : DS.Gradient(Color.FromArgb(242, color.R, color.G, color.B),
            Color.FromArgb(199, color.R, color.G, color.B));
        body.BorderBrush = paused ? Brushes.Transparent : DS.B(Colors.White, 0.35);
        // The shadow takes the state colour. A paused pill sits flat, with no shadow or border.
        body.Effect = paused ? null : new DropShadowEffect { BlurRadius = 8, ShadowDepth = 2, Direction = 270, Opacity = 0.35, Color = color };
        ToolTip = tip;
        // Narrator announces a Button by its name, not by what is drawn.
        DS.AutomationName(this, $"{title}. {tip}");
    }
}

// Records a shortcut by listening to the keys the user actually presses.
public sealed class HotkeyRecorder : StackPanel
{
    private readonly AppController app;
    private readonly Func<Hotkey> get;
    private readonly Action<Hotkey> set;
    private readonly Hotkey defaultValue;
    private readonly Func<Hotkey> other;
    private readonly TextBlock keyText;
    private readonly StackPanel warnings = DS.VStack(3);
    private bool recording;

    /// <summary>
    /// get and set read and store the saved shortcut. other returns LayoutFix's other shortcut so a
    /// duplicate can be flagged.
    /// </summary>
    public HotkeyRecorder(AppController app, string title, Func<Hotkey> get, Action<Hotkey> set, Hotkey defaultValue, Func<Hotkey> other)
    {
        this.app = app;
        this.get = get;
        this.set = set;
        this.defaultValue = defaultValue;
        this.other = other;
        keyText = DS.Text("", 13, FontWeights.SemiBold);
        keyText.HorizontalAlignment = HorizontalAlignment.Right;
        Button keyButton = DS.FlatButton(keyText, DS.Tint(0.06), DS.Tint(0.11), Toggle, new CornerRadius(8), new(12, 5, 12, 6), 30);
        keyButton.MinWidth = 150;
        DS.AutomationName(keyButton, title);
        // Stop runs first so a key press still in flight cannot overwrite the default just
        // applied.
        Button resetButton = DS.BigButton(L.T("hk.reset", "Reset"), DS.GSync, false, () => { Stop(); Apply(defaultValue); }, 30);
        Children.Add(DS.Row(DS.Text(title, 13, null, null, true), DS.HStack(8, keyButton, resetButton)));
        warnings.Margin = new Thickness(0, 4, 0, 0);
        Children.Add(warnings);
        // Ends any recording when the page goes away, so the app does not keep sending keys to a
        // recorder that is no longer shown.
        Unloaded += (_, _) => Stop();
        Show();
    }

    /// <summary>
    /// A second click while waiting cancels and restores the saved shortcut.
    /// </summary>
    private void Toggle()
    {
        if (recording) { Stop(); return; }
        recording = true;
        keyText.Text = L.T("hk.press", "Press shortcut…");
        keyText.Foreground = DS.B(DS.BrandBottom);
        Diag.Log("shortcut recorder: waiting for keys", true);
        app.RecordHotkey(hk =>
        {
            if (!recording) return;             // stopped between the press and here
            // A null result ends recording and shows the saved shortcut again.
            if (hk is null) { Stop(); return; }
            // Only a chord with no modifier at all is turned away here. The saved shortcut stays
            // unchanged.
            if (hk.Value.Modifiers == Modifiers.None)
            {
                // A bare key cannot be a shortcut: it would just type letters.
                SystemSounds.Beep.Play();
                // Cleared first so the hint is the only warning shown. Toggle below does not clear
                // it.
                warnings.Children.Clear();
                warnings.Children.Add(Warning(L.T("hk.needsCtrl", "Use Ctrl or the Windows key in the shortcut — for example Ctrl+Alt+L.")));
                // recording must be false before Toggle, or Toggle would stop instead of starting
                // a fresh wait for keys.
                app.RecordHotkey(null); recording = false; Toggle();
                return;
            }
            // Cleared before Apply so a later Stop, from Reset or Unloaded, does not cancel again.
            recording = false;
            Apply(hk.Value);
        });
    }

    /// <summary>
    /// Does nothing when not recording, so Reset and Unloaded can call it at any time.
    /// </summary>
    private void Stop()
    {
        if (!recording) return;
        recording = false;
        app.RecordHotkey(null);
        Show();
    }

    /// <summary>
    /// The display reads back through get, so it shows what set stored rather than hk itself.
    /// </summary>
    private void Apply(Hotkey hk)
    {
        Diag.Log("shortcut recorder: set " + Hotkeys.Display(hk), true);
        set(hk);
        Show();
    }

    private void Show()
    {
        keyText.Text = Hotkeys.Display(get());
        keyText.Foreground = DS.Primary;
        // Warnings are rebuilt from scratch on every Show, so a clash that no longer applies
        // disappears.
        warnings.Children.Clear();
        foreach (string w in HotkeyConflicts.Conflicts(get(), other(), app.Layouts))
            warnings.Children.Add(Warning(w));
    }

    // A shortcut warning: an icon on the left, the text wrapping beside it, both in the warning colour.
    private static UIElement Warning(string text)
    {
        Brush brush = DS.B(DS.Warning);
        TextBlock message = DS.Text(text, 11.5, null, brush, true);
        TextBlock icon = DS.Glyph(DS.GWarning, 11, brush);
        icon.Margin = new Thickness(0, 2, 6, 0);
        icon.VerticalAlignment = VerticalAlignment.Top;
        var row = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(message);
        return row;
    }
}

// Why a recorded shortcut may not do what it looks like it does. Kept separate
// from the recorder so the answer can be tested on its own.
public static class HotkeyConflicts
{
    // Everyday Windows shortcuts. A chord LayoutFix may register can still do one
    // of these, and the user is left without the other.
    private static readonly Dictionary<string, string> windowsShortcuts = new()
    {
        ["Ctrl+Alt+Delete"] = "Windows security screen", ["Ctrl+Alt+Tab"] = "switch between windows",
        ["Ctrl+Shift+Esc"] = "Task Manager", ["Ctrl+Esc"] = "Start menu", ["Win+L"] = "lock the PC",
        ["Win+D"] = "show the desktop", ["Win+E"] = "File Explorer", ["Win+R"] = "Run",
        ["Win+V"] = "clipboard history", ["Win+I"] = "Settings", ["Win+A"] = "quick settings",
        ["Win+S"] = "search", ["Win+Space"] = "switch the input language", ["Win+."] = "emoji panel",
        ["Win+Shift+S"] = "screen snip", ["Ctrl+Win+D"] = "new virtual desktop",
        ["Ctrl+Win+F4"] = "close the virtual desktop", ["Ctrl+Shift+Space"] = "switch the input method",
    };

    // Plain-Ctrl chords a focused app uses. LayoutFix takes these only when it has
    // something to act on, so a field that owns Ctrl+A is unaffected.
    private static readonly Dictionary<string, string> appShortcuts = new()
    {
        ["A"] = "select all", ["C"] = "copy", ["V"] = "paste", ["X"] = "cut", ["Z"] = "undo",
        ["Y"] = "redo", ["S"] = "save", ["F"] = "find", ["P"] = "print", ["N"] = "new",
        ["O"] = "open", ["W"] = "close", ["T"] = "new tab", ["L"] = "address bar",
        ["R"] = "reload", ["B"] = "bold", ["I"] = "italic", ["U"] = "underline",
        ["K"] = "insert link", ["H"] = "replace",
    };

    /// <summary>
    /// Returns every warning that applies, in a fixed order: duplicate, Windows, app, other
    /// process, then one per layout. An empty list means none. Dictionary keys must match
    /// Hotkeys.Display text, e.g. "Win+Shift+S".
    /// </summary>
    public static List<string> Conflicts(Hotkey hk, Hotkey? other, IEnumerable<WindowsKeyboardLayout> layouts)
    {
        List<string> found = [];
        // A null other skips the duplicate check.
        if (other is Hotkey o && o == hk) found.Add(L.T("conflict.self", "Already used by LayoutFix's other shortcut"));
        string text = Hotkeys.Display(hk);
        if (windowsShortcuts.TryGetValue(text, out string? win)) found.Add(L.F("conflict.windows", "Windows shortcut: %@", win));
        // The key name after the last '+', e.g. "Ctrl+A" gives "A". Text with no '+' is taken
        // whole.
        string key = text[(text.LastIndexOf('+') + 1)..];
        // Only Ctrl alone counts, so Ctrl+Shift+A is not matched against the app list.
        if (hk.Modifiers == Modifiers.Ctrl && appShortcuts.TryGetValue(key, out string? app))
            found.Add(L.F("conflict.app", "Many apps use %@ to %@. LayoutFix takes it only when it has something to act on.", text, app));
        if (RegisteredElsewhere(hk)) found.Add(L.T("conflict.otherApp", "Registered by another application"));
        // A keyboard whose Ctrl+Alt chord types a character uses AltGr: the key the
        // user presses also arrives as Alt, and a recorded chord may fire mid-typing.
        if (hk.Modifiers.Contains(Modifiers.Ctrl) && hk.Modifiers.Contains(Modifiers.Alt) && !hk.Modifiers.Contains(Modifiers.Win))
        {
            // & binds before |, so this is Ctrl+Alt, plus Shift when the chord has it: the state
            // AltGr gives the layout. Win is left out.
            Modifiers altGr = Modifiers.Ctrl | Modifiers.Alt | hk.Modifiers & Modifiers.Shift;
            foreach (WindowsKeyboardLayout layout in layouts)
            {
                // A non-zero dead after Translate means a dead key rather than a typed character,
                // so that layout is not reported.
                uint dead = 0;
                string typed = layout.Translate(hk.KeyCode, altGr, ref dead);
                // Empty results, whitespace and control characters type nothing visible and are
                // ignored.
                if (dead == 0 && typed.Length > 0 && !string.IsNullOrWhiteSpace(typed) && !char.IsControl(typed[0]))
                    found.Add(L.F("conflict.altGr", "In %@ this combination also types %@ (Ctrl+Alt works like AltGr). The right Alt key keeps typing it.", layout.LocalizedName, L.Iso(typed)));
            }
        }
        return found;
    }

    // Whether another process already owns the chord.
    private static bool RegisteredElsewhere(Hotkey hk)
    {
        // Keys with no scan code, or no virtual key on the current layout, are reported as not
        // registered elsewhere.
        if (KeyPositions.Scan(hk.KeyCode) is not ScanCode scan) return false;
        uint vk = Native.MapVirtualKeyEx(scan.ToMapVirtualKeyCode(), 3, 0); // Scancode -> VK on this layout
        if (vk == 0) return false;
        uint mods = 0x4000; // MOD_NOREPEAT
        // Win32 hotkey bits: MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4, MOD_WIN 8.
        if (hk.Modifiers.Contains(Modifiers.Alt)) mods |= 0x0001;
        if (hk.Modifiers.Contains(Modifiers.Ctrl)) mods |= 0x0002;
        if (hk.Modifiers.Contains(Modifiers.Shift)) mods |= 0x0004;
        if (hk.Modifiers.Contains(Modifiers.Win)) mods |= 0x0008;
        const int probeId = 0x4C46;
        // Probes by registering the chord itself with no window. Success means no one holds it.
        if (Native.RegisterHotKey(nint.Zero, probeId, mods, vk))
        {
            // Released at once so the probe never keeps the chord from LayoutFix or any other
            // process.
            Native.UnregisterHotKey(nint.Zero, probeId);
            return false;
        }
        // Only this error code means another owner. Any other failure reports the chord as not
        // registered elsewhere.
        return Marshal.GetLastPInvokeError() == /*ERROR_HOTKEY_ALREADY_REGISTERED*/1409;
    }
}
