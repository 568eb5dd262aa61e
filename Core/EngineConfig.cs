namespace LayoutFix.Core;

public enum CorrectionMode { AutoCorrect, AlertAndConfirm }

public enum Sensitivity { Conservative, Balanced, Aggressive }

/// <summary>The settings the typing engine works by, read once from the settings store; a change of
/// settings hands the engine a new one.</summary>
public sealed class EngineConfig
{
    public bool Enabled { get; init; } = true;
    public CorrectionMode CorrectionMode { get; init; }
    public bool AutoSwitchAfterCorrection { get; init; }
    public bool AutoCorrectSuggestions { get; init; }
    public bool AutoLanguageSwitch { get; init; }
    public Sensitivity Sensitivity { get; init; } = Sensitivity.Balanced;
    public bool EnterProtection { get; init; }
    public bool BlockModifiedEnter { get; init; }
    public bool BlockControlEnterEquivalents { get; init; }
    public bool BlockEnterOnSuggestions { get; init; }
    public bool TrustUntrackedVerification { get; init; }
    /// <summary>The chosen layouts' Windows ids, preferred first.</summary>
    public List<string> PreferredLayoutIDs { get; init; } = [];
    /// <summary>A language code, or empty = detect.</summary>
    public string MainLanguage { get; init; } = "";
    public Hotkey CorrectionHotkey { get; init; } = Hotkeys.DefaultCorrection;
    public Hotkey KeepHotkey { get; init; } = Hotkeys.DefaultKeep;
    public bool FixCapitalization { get; init; }
    public bool ImproveEnabled { get; init; }
    public Hotkey ImproveHotkey { get; init; } = Hotkeys.DefaultImprove;
    public bool TranslateEnabled { get; init; }
    public Hotkey TranslateHotkey { get; init; } = Hotkeys.DefaultTranslate;
    /// <summary>Apps (exe names) the engine leaves alone.</summary>
    public HashSet<string> ExcludedApps { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Apps where Enter is never held.</summary>
    public HashSet<string> EnterProtectionDisabledApps { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}
