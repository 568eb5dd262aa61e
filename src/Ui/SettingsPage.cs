namespace LayoutFix.App.Ui;

// The pages of the Settings window.

using LayoutFix.Core;
using LayoutFix.Windows;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

/// <summary>
/// General is the first value, so default(SettingsPage) is General.
/// </summary>
public enum SettingsPage { General, Account, Updates, Shortcuts, LayoutFix, Languages, Enter, Apps, Words, Improve, Translate, AiService }
