using System.Diagnostics;
using System.IO;

namespace LayoutFix.Windows;

/// <summary>Which program a process runs.</summary>
public static unsafe class ProcessNames
{
    /// <summary>The exe name in lower case ("notepad.exe"), as the app lists store it, and the program's
    /// description ("Notepad"); nulls when the process can't be read.</summary>
    public static (string? exe, string? desc) Of(uint pid)
    {
        if (PathOf(pid) is not { } path) return (null, null);
        string? desc = null;
        // A file that vanished or can't be opened just has no description.
        try { desc = FileVersionInfo.GetVersionInfo(path).FileDescription?.Trim(); } catch (Exception) { }
        return (Path.GetFileName(path).ToLowerInvariant(), string.IsNullOrEmpty(desc) ? null : desc);
    }

    /// <summary>The full path of the process's exe, or null.</summary>
    public static string? PathOf(uint pid)
    {
        // PROCESS_QUERY_LIMITED_INFORMATION is granted even for most elevated processes, where
        // Process.MainModule would be refused.
        nint process = Native.OpenProcess(0x1000, false, pid);
        if (process == 0) return null;
        try
        {
            char* buffer = stackalloc char[1024];
            int size = 1024;
            return Native.QueryFullProcessImageName(process, 0, buffer, ref size) ? new string(buffer, 0, size) : null;
        }
        finally { Native.CloseHandle(process); }
    }
}
