using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using LayoutFix.Windows;

namespace LayoutFix.App;

public static class LaunchAtLogin
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "LayoutFix";

    /// <summary>Keep the per-user Run entry in sync with the setting (HKCU, runs for the signed-in user).
    /// The command is the running executable's own path — where the app lives, wherever it was unzipped.</summary>
    public static void Apply(bool enabled)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true)!;
            string? exe = Environment.ProcessPath;
            if (enabled && exe != null)
            {
                // The path is quoted so that a folder with spaces in its name is not split into a
                // program and its arguments when Windows runs the entry.
                string value = "\"" + exe + "\"";
                // The value is written only when it differs, so applying the same setting again
                // does not touch the registry.
                if (key.GetValue(ValueName) as string != value)
                {
                    key.SetValue(ValueName, value);
                    Diag.Log("launch at login: on");
                }
            }
            else if (!enabled && key.GetValue(ValueName) != null)
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
                Diag.Log("launch at login: off");
            }
        }
        catch (Exception e)
        {
            // A failure is only logged; the Run entry is left as it was and the setting is not
            // rolled back.
            Diag.Log("launch at login change failed: " + e.GetType().Name);
        }
    }
}
