using System.Globalization;
using System.IO;
using System.Text;

namespace LayoutFix.Windows;

/// <summary>The diagnostics log: timestamped lines about what the program did, never the user's text.</summary>
public static class Diag
{
    /// <summary>%APPDATA%\LayoutFix\diagnostics.log, beside settings.json; the tray's "Open Diagnostics
    /// Log" opens it.</summary>
    public static string LogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LayoutFix", "diagnostics.log");

    private static readonly object gate = new(), writing = new();
    private static readonly StringBuilder pending = new();
    private static string? last;
    private static bool queued;

    // Lines still waiting when the program quits are written on the way out.
    static Diag() => AppDomain.CurrentDomain.ProcessExit += (_, _) => Flush();

    /// <summary>Adds a line. It is written on a pool thread, because most lines come from the UI thread,
    /// which also runs the keyboard hook: a slow disk there would delay every key. <paramref name="force"/>
    /// writes it (and anything before it) before returning, for lines that must be in the file even if the
    /// program stops right after. <paramref name="dedupe"/> drops the line when it repeats the previous
    /// one, so pressing Test again and again on a failing service logs the failure once.</summary>
    public static void Log(string message, bool force = false, bool dedupe = false)
    {
        lock (gate)
        {
            if (dedupe && message == last) return;
            last = message;
            pending.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ", CultureInfo.InvariantCulture)).AppendLine(message);
            if (!force)
            {
                if (!queued) { queued = true; ThreadPool.QueueUserWorkItem(_ => Flush()); }
                return;
            }
        }
        Flush();
    }

    private static void Flush()
    {
        // One writer at a time keeps the lines in order when a forced write meets a queued one.
        lock (writing)
        {
            string text;
            lock (gate) { text = pending.ToString(); pending.Clear(); queued = false; }
            if (text.Length == 0) return;
            // A log that can't be written must never take the program down; the lines are dropped.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, text);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
