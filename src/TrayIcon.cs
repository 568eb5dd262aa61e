/*
 * Puts a notification-area icon and context menu in front of the rest of the app, which acts only
 * through the public events each menu item raises. Update is called with a TrayState and a
 * shortcut summary. It rewrites the status, pause and shortcut items and the tooltip, and it swaps
 * the icon image. IconFor draws images for the states other than Active from the base icon, a
 * greyed version or one with a coloured corner badge, and caches one per state.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using LayoutFix.Core;
using Drawing = System.Drawing;
using Ims = System.Drawing.Imaging;

namespace LayoutFix.App;

// Notification-area icon. Left click opens the mini panel, right click the classic menu.
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon icon;
    /// <summary>
    /// Items whose text changes in Update; the state and shortcut items are disabled, so they act
    /// as labels.
    /// </summary>
    private readonly ToolStripMenuItem stateItem, pauseItem, shortcutsItem;
    private readonly Drawing.Icon baseIcon;
    private readonly Dictionary<TrayState, Drawing.Icon> icons = new();

    public event Action? PauseToggled;
    public event Action? OpenLog;
    public event Action? OpenPanel;
    public event Action? OpenSettings;
    public event Action? OpenPractice;
    public event Action? OpenAbout;
    public event Action? OpenAccount;
    public event Action? CheckUpdates;
    public event Action? Quit;
    // "Report last correction as wrong…" menu item.
    public event Action? ReportMistake;
    // Whether the report item should be enabled right now; evaluated when the menu opens.
    public Func<bool>? CanReport;

    public TrayIcon()
    {
        baseIcon = LoadIcon();
        var menu = new ContextMenuStrip { ShowImageMargin = false };
        stateItem = new ToolStripMenuItem("LayoutFix") { Enabled = false };
        pauseItem = new ToolStripMenuItem(L.MenuPause, null, (_, _) => PauseToggled?.Invoke());
        shortcutsItem = new ToolStripMenuItem("") { Enabled = false };
        menu.Items.Add(stateItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(pauseItem);
        menu.Items.Add(shortcutsItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem(L.T("menu.settings", "Settings…"), null, (_, _) => OpenSettings?.Invoke()));
        menu.Items.Add(new ToolStripMenuItem(L.T("menu.practice", "Practice Area"), null, (_, _) => OpenPractice?.Invoke()));
        menu.Items.Add(new ToolStripMenuItem(L.T("menu.account", "Account…"), null, (_, _) => OpenAccount?.Invoke()));
        menu.Items.Add(new ToolStripMenuItem(L.T("menu.checkUpdates", "Check for Updates…"), null, (_, _) => CheckUpdates?.Invoke()));
        menu.Items.Add(new ToolStripMenuItem(L.T("menu.about", "About LayoutFix"), null, (_, _) => OpenAbout?.Invoke()));
        var report = new ToolStripMenuItem(L.T("menu.report", "Report last correction as wrong…"), null, (_, _) => ReportMistake?.Invoke());
        menu.Items.Add(report);
        menu.Opening += (_, _) => report.Enabled = CanReport?.Invoke() ?? false;
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem(L.MenuLog, null, (_, _) => OpenLog?.Invoke()));
        menu.Items.Add(new ToolStripMenuItem(L.MenuQuit, null, (_, _) => Quit?.Invoke()));

        icon = new NotifyIcon
        {
            Icon = baseIcon,
            Text = "LayoutFix",
            ContextMenuStrip = menu,
            Visible = true,
        };
        // The menu opens on right click by itself through ContextMenuStrip; only the left button
        // needs handling here.
        icon.MouseUp += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) OpenPanel?.Invoke();
        };
    }

    public void Update(TrayState state, string shortcuts)
    {
        // Any state not listed, including future ones, falls through to the no-hook status text.
        string word = state switch
        {
            TrayState.Active => L.StatusActive,
            TrayState.Paused => L.StatusPaused,
            TrayState.EnterHeld => L.StatusEnterBlocked,
            TrayState.Unlicensed => L.StatusUnlicensed,
            _ => L.StatusNoHook,
        };
        stateItem.Text = $"LayoutFix — {word}";
        pauseItem.Text = state == TrayState.Paused ? L.MenuResume : L.MenuPause;
        // The pause item is hidden while unlicensed.
        pauseItem.Visible = state != TrayState.Unlicensed;
        shortcutsItem.Text = shortcuts;
        // Keep the tooltip within 63 characters.
        string text = $"LayoutFix — {word}";
        // The prefix "LayoutFix — " is 12 characters, so a status word longer than 51 characters
        // is cut.
        icon.Text = text.Length > 63 ? text[..63] : text;
        icon.Icon = IconFor(state);
    }

    public void ShowBalloon(string title, string text)
    {
        // Failures while showing the balloon are ignored. The 8000 ms is the requested display
        // time.
        try { icon.ShowBalloonTip(8000, title, text, ToolTipIcon.Info); } catch { }
    }

    private static Drawing.Icon LoadIcon()
    {
        // Prefer the icon shipped next to the executable; fall back to the system application icon.
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "LayoutFix.ico");
            // Asking for SmallIconSize selects the matching frame from a multi-size .ico file.
            if (File.Exists(path)) return new Drawing.Icon(path, SystemInformation.SmallIconSize);
        }
        catch { }
        return Drawing.SystemIcons.Application;
    }

    private Drawing.Icon IconFor(TrayState state)
    {
        // Active uses the base icon unchanged and is never added to the cache.
        if (state == TrayState.Active) return baseIcon;
        // Each of the other states is drawn once and then reused for the life of the tray icon.
        if (icons.TryGetValue(state, out var cached)) return cached;

        var size = SystemInformation.SmallIconSize;
        using var bmp = new Drawing.Bitmap(size.Width, size.Height);
        using (var g = Drawing.Graphics.FromImage(bmp))
        {
            g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var source = baseIcon.ToBitmap();
            if (state is TrayState.Paused or TrayState.Unlicensed)
            {
                // Dim the whole tile when the engine is paused or there is no valid licence.
                var grey = new Ims.ColorMatrix(new[]
                {
                    new[] { 0.30f, 0.30f, 0.30f, 0f, 0f },
                    new[] { 0.59f, 0.59f, 0.59f, 0f, 0f },
                    new[] { 0.11f, 0.11f, 0.11f, 0f, 0f },
                    new[] { 0f, 0f, 0f, 0.75f, 0f },
                    new[] { 0f, 0f, 0f, 0f, 1f },
                });
                // The matrix rows add 0.30·R, 0.59·G and 0.11·B into all three channels, so a pure
                // red pixel (255,0,0) becomes grey at about 77. The alpha row scales opacity to
                // 75%.
                using var attrs = new Ims.ImageAttributes();
                attrs.SetColorMatrix(grey);
                g.DrawImage(source, new Drawing.Rectangle(0, 0, size.Width, size.Height), 0, 0, source.Width, source.Height, Drawing.GraphicsUnit.Pixel, attrs);
            }
            else
            {
                // Badge diameter is 7/16 of the width. At 16 pixels, d=7 and the circle sits at
                // (8,8), one pixel in from the corner, with a 1-pixel white outline; at 32 pixels,
                // d=14 and the outline is 2 pixels.
                g.DrawImage(source, 0, 0, size.Width, size.Height);
                // Status badge in the corner.
                int d = size.Width * 7 / 16;
                // Amber marks EnterHeld; red marks every other badged state.
                using var fill = new Drawing.SolidBrush(state == TrayState.EnterHeld ? Drawing.Color.FromArgb(250, 158, 33) : Drawing.Color.FromArgb(240, 77, 92));
                using var edge = new Drawing.Pen(Drawing.Color.White, Math.Max(1, size.Width / 16f));
                g.FillEllipse(fill, size.Width - d - 1, size.Height - d - 1, d, d);
                g.DrawEllipse(edge, size.Width - d - 1, size.Height - d - 1, d, d);
            }
        }
        // The icon is built from the HICON that GetHicon creates, so it outlives the disposed
        // bitmap.
        var result = Drawing.Icon.FromHandle(bmp.GetHicon());
        icons[state] = result;
        return result;
    }

    public void Dispose()
    {
        // Hiding before Dispose takes the icon out of the notification area right away.
        icon.Visible = false;
        icon.Dispose();
    }
}
