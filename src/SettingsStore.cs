using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using LayoutFix.Core;
using LayoutFix.Windows;

namespace LayoutFix.App;

/// <summary>
/// One JSON file (an insertion-ordered JsonObject) so it's readable and diff-able.
/// Every mutation saves immediately and fires OnChange so the tray menu rebuilds.
/// </summary>
public sealed class SettingsStore
{
    public static readonly string DirectoryPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LayoutFix");

    public static readonly string FilePath = Path.Combine(DirectoryPath, "settings.json");

    public static readonly string[] SupportedLanguages = ["he", "ar", "ru"];

    private static readonly JsonSerializerOptions json =
        new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private const string DefaultImprovePrompt =
        "You are a professional editor. Improve the text the user sends you so it reads clearly, correctly and professionally.\n\n" +
        "- Fix spelling, grammar and punctuation.\n" +
        "- Improve clarity, flow and word choice; tighten wordy sentences.\n" +
        "- Keep the original meaning, intent, tone and level of formality.\n" +
        "- Reply in the same language as the text: Hebrew stays Hebrew, English stays English, mixed text stays mixed.\n" +
        "- Keep names, numbers, dates, links, emojis, @mentions and the formatting (line breaks, lists, paragraphs).\n" +
        "- Do not add new information, greetings or sign-offs that are not there.\n\n" +
        "Return only the improved text — no quotes, explanations, notes or preface.";

    private readonly object gate = new();

    /// <summary>
    /// OnChange isn't fired for the weekly-summary date, the buffered fix counts or improveUsage,
    /// since those save with notify: false.
    /// </summary>
    public event Action? OnChange;
    /// <summary>True only when settings.json wasn't on disk at launch — i.e. the very first run. False
    /// for everyone upgrading (who already have one), so "welcome" fires exactly once.</summary>
    public bool FirstRun { get; }

    public SettingsStore()
    {
        // This is checked before Load, so a settings.json that exists but can't be read still
        // counts as not the first run.
        FirstRun = !File.Exists(FilePath);
        // Defaults only fills keys that are absent, so values already in the file survive and keys
        // added later get their default. Nothing is written here; the file keeps its old content
        // until the first Save.
        root = Load() ?? new JsonObject();
        string system = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        Defaults(new()
        {
            ["enabled"] = true,
            ["correctionMode"] = "autoCorrect",
            ["autoSwitch"] = false,
            ["autoCorrectSuggestions"] = true,
            ["autoLanguageSwitch"] = true,
            ["sensitivity"] = "balanced", // conservative | balanced | aggressive
            // Enter protection
            ["enterProtection"] = true,
            ["blockModifiedEnter"] = true,
            ["blockControlEnter"] = true,
            ["blockOnSuggestions"] = false,
            ["trustUnverifiable"] = true,
            // Sound
            ["soundEnabled"] = true,
            ["soundName"] = "Tink",
            ["soundVolume"] = 0.6,
            ["rememberKept"] = true,
            // Connectivity + Main language.
            ["mainLanguage"] = system == "he" || system == "iw" ? "he" : system, // empty = detect
            ["preferredA"] = "",
            ["otherLanguages"] = new JsonArray(),
            ["languageLayouts"] = new JsonObject(), // language code -> Windows layout id
            // Hotkeys
            ["correctionHotkey"] = JsonSerializer.SerializeToNode(StoredHotkey.From(Hotkeys.DefaultCorrection)),
            ["keepHotkey"] = JsonSerializer.SerializeToNode(StoredHotkey.From(Hotkeys.DefaultKeep)),
            // Excluded apps (UI-thread exe names, lowercase, no extension); personalised dictionary.
            ["excludedApps"] = new JsonArray(),
            ["enterOffApps"] = new JsonArray(),
            // Apps the user added by their own path, so they're kept when the program is launched
            // (unlike the shipped profiles, this list lives in their own settings).
            ["customApps"] = new JsonArray(),
            ["keptWords"] = new JsonObject(), // language code -> [word]
            // AI.
            ["improveEnabled"] = false,
            ["translateEnabled"] = false,
            ["voiceEnabled"] = false,
            // Popups.
            ["showPopups"] = true,
            ["mutedPopups"] = new JsonArray(),
            // App: launch at login on by default; updates on automatically unless they raise a hand.
            ["launchAtLogin"] = true,
            ["updateMode"] = "automatic",
            ["sendInstallStats"] = true,
            ["installStatsSent"] = "",
            // The last version the user ran, so the changelog can be shown once after an update.
            ["lastVersion"] = "",
            // Fix the capital letter at the start, and when the caret moves from line start into a word.
            ["fixCapitalization"] = true,
            ["caretLanguage"] = true,
            // Weekly usage summary.
            ["weeklySummary"] = true,
            ["weeklySummaryShown"] = "",
            ["fixedWords"] = new JsonObject(), // day (yyyy-MM-dd) -> words fixed that day
        });
    }

    private readonly JsonObject root;
    private const string DayFormat = "yyyy-MM-dd";

    private void Defaults(Dictionary<string, JsonNode?> d)
    {
        foreach (var (key, value) in d)
            if (!root.ContainsKey(key)) root[key] = value;
    }

    private static JsonObject? Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject
                : null;
        }
        catch (Exception e)
        {
            // A bad settings.json must be reported AND preserved: without a copy, the first save would
            // overwrite it and the message would explain a settings file that no longer exists.
            Diag.Log($"settings: could not read settings.json ({e.GetType().Name}); using defaults", force: true);
            // The .bad copy is replaced on each failed load. If the copy itself fails, loading
            // still falls back to defaults.
            try { File.Copy(FilePath, FilePath + ".bad", overwrite: true); } catch { }
            return null;
        }
    }

    private void Save(bool notify = true)
    {
        lock (gate)
        {
            try
            {
                Directory.CreateDirectory(DirectoryPath);
                // Write-then-rename so a crash or a power cut mid-write can never leave a half-written
                // settings.json (a truncated file would reset every setting on the next launch).
                string tmp = FilePath + ".tmp";
                // The single .tmp name is shared by all saves, and the lock keeps two writers off
                // it at once.
                File.WriteAllText(tmp, root.ToJsonString(json));
                File.Move(tmp, FilePath, overwrite: true);
            }
            catch (Exception e) { Diag.Log($"settings: save failed ({e.GetType().Name})", force: true); }
        }
        // A redraw per counted word would rebuild the tray menu on every fix; writes are throttled
        // separately (FlushFixedWords), and the menu reads today's count whenever it opens.
        if (notify) OnChange?.Invoke();
    }

    /// <summary>Write settings.json once if it doesn't exist yet (a no-op for everyone else).</summary>
    public void SaveIfMissing()
    {
        // The constructor never saves, so this is what first puts the defaults on disk. It also
        // fires OnChange.
        if (!File.Exists(FilePath)) Save();
    }

    /// <summary>
    /// A value of the wrong type reads as false, "" or 0 instead of throwing, so a hand-edited file
    /// can't crash a getter.
    /// </summary>
    private bool Bool(string k) { try { return root[k]?.GetValue<bool>() ?? false; } catch { return false; } }
    private string Str(string k) { try { return root[k]?.GetValue<string>() ?? ""; } catch { return ""; } }
    private double Num(string k) { try { return root[k]?.GetValue<double>() ?? 0; } catch { return 0; } }
    /// <summary>
    /// Only strings are read; null entries and other values are dropped.
    /// </summary>
    private List<string> List(string k) =>
        root[k] is JsonArray a ? a.Select(n => n is JsonValue v && v.TryGetValue(out string? s) ? s : null).OfType<string>().ToList() : [];
    /// <summary>
    /// Only string values are read; numbers, booleans, nested objects, arrays and null entries are
    /// skipped.
    /// </summary>
    private Dictionary<string, string> Map(string k) =>
        root[k] is JsonObject o
            ? o.Where(p => p.Value is JsonValue v && v.TryGetValue(out string? _)).ToDictionary(p => p.Key, p => p.Value!.GetValue<string>())
            : [];
    /// <summary>
    /// Every public setter goes through here, so each change writes the whole file and fires
    /// OnChange.
    /// </summary>
    private void Set(string k, JsonNode? v) { root[k] = v; Save(); }

    /// <summary>
    /// A missing key, unreadable JSON or a null ToHotkey result all give the fallback.
    /// </summary>
    private Hotkey HotkeyValue(string k, Hotkey fallback)
    {
        try { return (root[k] is { } n ? JsonSerializer.Deserialize<StoredHotkey>(n)?.ToHotkey() : null) ?? fallback; }
        catch { return fallback; }
    }

    // MARK: - Basic

    public bool Enabled { get => Bool("enabled"); set => Set("enabled", value); }

    public CorrectionMode CorrectionMode
    {
        // Any value other than "alertAndConfirm", including a missing one, reads as AutoCorrect.
        get => Str("correctionMode") == "alertAndConfirm"
            ? CorrectionMode.AlertAndConfirm : CorrectionMode.AutoCorrect;
        set => Set("correctionMode", value == CorrectionMode.AlertAndConfirm
            ? "alertAndConfirm" : "autoCorrect");
    }

    public bool AutoSwitch { get => Bool("autoSwitch"); set => Set("autoSwitch", value); }
    public bool AutoCorrectSuggestions { get => Bool("autoCorrectSuggestions"); set => Set("autoCorrectSuggestions", value); }
    public bool AutoLanguageSwitch { get => Bool("autoLanguageSwitch"); set => Set("autoLanguageSwitch", value); }

    public Sensitivity Sensitivity
    {
        // Unknown strings read as Balanced.
        get => Str("sensitivity") switch
        {
            "conservative" => Sensitivity.Conservative,
            "aggressive" => Sensitivity.Aggressive,
            _ => Sensitivity.Balanced,
        };
        set => Set("sensitivity", value switch
        {
            Sensitivity.Conservative => "conservative",
            Sensitivity.Aggressive => "aggressive",
            _ => "balanced",
        });
    }

    // MARK: - Enter protection

    public bool EnterProtection { get => Bool("enterProtection"); set => Set("enterProtection", value); }
    public bool BlockModifiedEnter { get => Bool("blockModifiedEnter"); set => Set("blockModifiedEnter", value); }
    public bool BlockControlEnter { get => Bool("blockControlEnter"); set => Set("blockControlEnter", value); }
    public bool BlockOnSuggestions { get => Bool("blockOnSuggestions"); set => Set("blockOnSuggestions", value); }
    public bool TrustUnverifiable { get => Bool("trustUnverifiable"); set => Set("trustUnverifiable", value); }

    // MARK: - Sound

    public bool SoundEnabled { get => Bool("soundEnabled"); set => Set("soundEnabled", value); }
    public string SoundName => Str("soundName");
    /// <summary>
    /// Clamping happens before rounding: 0 becomes 0.05, 0.6789 becomes 0.68, and 3 becomes 1.0.
    /// The getter doesn't clamp, so a hand-edited value comes back as stored.
    /// </summary>
    public double SoundVolume { get => Num("soundVolume"); set => Set("soundVolume", Math.Round(Math.Clamp(value, 0.05, 1.0), 2)); }

    // MARK: - Connectivity

    /// <summary>A language code, or empty = detect.</summary>
    public string MainLanguage { get => Str("mainLanguage"); set => Set("mainLanguage", value); }
    public bool RememberKept { get => Bool("rememberKept"); set => Set("rememberKept", value); }

    // MARK: - Popups

    public bool ShowPopups { get => Bool("showPopups"); set => Set("showPopups", value); }
    public List<string> MutedPopups { get => List("mutedPopups"); set => Set("mutedPopups", Array(value)); }

    // MARK: - App

    public bool LaunchAtLogin { get => Bool("launchAtLogin"); set => Set("launchAtLogin", value); }
    public string UpdateMode { get => Str("updateMode"); set => Set("updateMode", value); }
    public bool SendInstallStats { get => Bool("sendInstallStats"); set => Set("sendInstallStats", value); }
    public string InstallStatsSent { get => Str("installStatsSent"); set => Set("installStatsSent", value); }
    public string LastVersion { get => Str("lastVersion"); set => Set("lastVersion", value); }

    // MARK: - Corrections

    public bool FixCapitalization { get => Bool("fixCapitalization"); set => Set("fixCapitalization", value); }
    public bool CaretLanguage { get => Bool("caretLanguage"); set => Set("caretLanguage", value); }

    // MARK: - Weekly usage

    public bool WeeklySummary { get => Bool("weeklySummary"); set => Set("weeklySummary", value); }

    private static string DayKey(DateTime d) => d.ToString(DayFormat, CultureInfo.InvariantCulture);

    public DateTime WeeklySummaryShown
    {
        get
        {
            // An empty or malformed value counts as never dated. It is overwritten with today and
            // saved without OnChange.
            if (DateTime.TryParseExact(Str("weeklySummaryShown"), DayFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
            // Never dated: start counting from today, so the app's first day in use isn't mistaken
            // for the user having ignored it all week.
            root["weeklySummaryShown"] = DayKey(DateTime.Today);
            Save(notify: false);
            return DateTime.Today;
        }
        // Only the date is stored; the time of day is dropped.
        set { root["weeklySummaryShown"] = DayKey(value.Date); Save(notify: false); }
    }

    /// <summary>Counted once a fix is applied — the measure of the app's effectiveness. The file write
    /// is deferred to <see cref="FlushFixedWords"/>, so a correction doesn't rewrite settings.json
    /// synchronously. Runs under the lock so a concurrent save can't enumerate a mutating object.</summary>
    public void CountFixedWords(int words)
    {
        // Zero or negative counts are ignored.
        if (words <= 0) return;
        lock (gate) CountLocked(words);
    }

    private void CountLocked(int words)
    {
        // A missing or non-object value is replaced by an empty object, which drops whatever was
        // stored there.
        if (root["fixedWords"] is not JsonObject days)
        {
            days = [];
            root["fixedWords"] = days;
        }
        string key = DayKey(DateTime.Today);
        int today = 0;
        // A stored value that isn't an int restarts today's count from zero.
        try { today = days[key]?.GetValue<int>() ?? 0; } catch { }
        // Only memory changes here. The count reaches disk at the next Save, FlushFixedWords or
        // any setter.
        days[key] = today + words;

        // Keep the counter from growing forever; anything older than 60 days is dropped.
        string oldest = DayKey(DateTime.Today.AddDays(-59));
        // The stale keys are copied out with ToList first, because removing from the JsonObject
        // while enumerating it would throw.
        foreach (string stale in days.Select(p => p.Key).Where(k => string.CompareOrdinal(k, oldest) < 0).ToList())
            days.Remove(stale);
    }

    /// <summary>Persist the buffered word count without rebuilding the menu.</summary>
    public void FlushFixedWords() => Save(notify: false);

    public int FixedWordsInLast(int days)
    {
        if (root["fixedWords"] is not JsonObject map) return 0;
        // The window includes today: days = 7 gives today minus 6, so seven keys. days = 1 is
        // today only. Days beyond the 60 kept never add anything. Only a lower bound is checked,
        // so keys dated after today are counted too.
        string from = DayKey(DateTime.Today.AddDays(-(days - 1)));
        int total = 0;
        // Under the lock, so a word counted on another thread can't change the object mid-loop.
        lock (gate)
            foreach (var (k, v) in map)
                if (string.CompareOrdinal(k, from) >= 0)
                    try { total += v?.GetValue<int>() ?? 0; } catch { }
        return total;
    }

    public string PreferredA { get => Str("preferredA"); set => Set("preferredA", value); }

    public List<string> OtherLanguages
    {
        get => List("otherLanguages");
        // Unlike Array, this keeps duplicates and the given order.
        set => Set("otherLanguages", new JsonArray(value.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray()));
    }

    /// <summary>language code -> Windows layout id, as the user assigned it.</summary>
    public Dictionary<string, string> LanguageLayouts
    {
        get => Map("languageLayouts");
        set
        {
            var o = new JsonObject();
            foreach (var (k, v) in value) o[k] = v;
            Set("languageLayouts", o);
        }
    }

    /// <summary>The chosen layouts' Windows ids, preferred first.</summary>
    public List<string> OtherLayoutIDs
    {
        get
        {
            var map = LanguageLayouts;
            // Order follows OtherLanguages. Languages with no layout, or an empty id, are left
            // out.
            return OtherLanguages.Select(l => map.TryGetValue(l, out var id) ? id : "")
                .Where(id => id.Length > 0).ToList();
        }
    }

    /// <summary>
    /// PreferredA always comes first when it is set. Duplicates with OtherLayoutIDs aren't removed.
    /// </summary>
    public List<string> ChosenLayoutIDs => new[] { PreferredA }.Concat(OtherLayoutIDs)
        .Where(id => id.Length > 0).ToList();

    /// <summary>
    /// The chosen layouts, and for each picked language (English and OtherLanguages) with none
    /// chosen yet, its installed layout (installed: Windows layout ids), else its table's id. The
    /// engine converts only between the languages of these.
    /// </summary>
    private List<string> EngineLayoutIDs(IEnumerable<string> installed)
    {
        var registry = new LayoutRegistry();
        string? Language(string id) => registry.ById(id)?.Language;
        var ids = ChosenLayoutIDs;
        foreach (var lang in OtherLanguages.Prepend("en"))
            if (!ids.Any(id => Language(id) == lang)
                && installed.Concat(registry.LayoutsFor(lang).Select(l => l.Id)).FirstOrDefault(id => Language(id) == lang) is { } id)
                ids.Add(id);
        return ids;
    }

    // MARK: - Hotkeys

    public Hotkey CorrectionHotkey
    {
        get => HotkeyValue("correctionHotkey", Hotkeys.DefaultCorrection);
        set => Set("correctionHotkey", JsonSerializer.SerializeToNode(StoredHotkey.From(value)));
    }
    public Hotkey KeepHotkey
    {
        get => HotkeyValue("keepHotkey", Hotkeys.DefaultKeep);
        set => Set("keepHotkey", JsonSerializer.SerializeToNode(StoredHotkey.From(value)));
    }

    // MARK: - AI

    public bool ImproveEnabled { get => Bool("improveEnabled"); set => Set("improveEnabled", value); }
    public bool TranslateEnabled { get => Bool("translateEnabled"); set => Set("translateEnabled", value); }

    public LlmProvider ImproveProvider
    {
        // An unknown or missing provider string maps to the enum's default value.
        get => LlmProviders.FromRawValue(Str("improveProvider")) ?? default;
        set => Set("improveProvider", LlmProviders.RawValue(value));
    }

    public Dictionary<string, string> ImproveModels
    {
        get => Map("improveModels");
        set
        {
            var o = new JsonObject();
            foreach (var (k, v) in value) o[k] = v;
            Set("improveModels", o);
        }
    }

    public Dictionary<string, string> ImproveBaseUrls
    {
        get => Map("improveBaseURLs");
        set
        {
            var o = new JsonObject();
            foreach (var (k, v) in value) o[k] = v;
            Set("improveBaseURLs", o);
        }
    }

    public string ImprovePrompt
    {
        get
        {
            // improvePrompt has no default entry, so the built-in prompt applies until the user
            // saves one. A saved empty string is returned as is; only a missing or null value
            // falls back.
            try { return root["improvePrompt"]?.GetValue<string>() ?? DefaultImprovePrompt; }
            catch { return DefaultImprovePrompt; }
        }
        set => Set("improvePrompt", value);
    }

    public Hotkey ImproveHotkey
    {
        get => HotkeyValue("improveHotkey", Hotkeys.DefaultImprove);
        set => Set("improveHotkey", JsonSerializer.SerializeToNode(StoredHotkey.From(value)));
    }

    public Hotkey TranslateHotkey
    {
        get => HotkeyValue("translateHotkey", Hotkeys.DefaultTranslate);
        set => Set("translateHotkey", JsonSerializer.SerializeToNode(StoredHotkey.From(value)));
    }

    /// <summary>
    /// A model or URL that is missing or whitespace-only falls back to the provider's default. Any
    /// other value is trimmed.
    /// </summary>
    public string ImproveModel(LlmProvider p) =>
        ImproveModels.TryGetValue(LlmProviders.RawValue(p), out var v) && v.Trim().Length > 0
            ? v.Trim() : LlmProviders.DefaultModel(p);

    public string ImproveBaseUrl(LlmProvider p) =>
        ImproveBaseUrls.TryGetValue(LlmProviders.RawValue(p), out var v) && v.Trim().Length > 0
            ? v.Trim() : LlmProviders.DefaultBaseUrl(p);

    /// <summary>The saved last-provider usage stats (a JSON string), or null.</summary>
    public string? ImproveUsageJson
    {
        // The value comes back as compact JSON, or null when the key is missing or holds JSON
        // null.
        get => root["improveUsage"]?.ToJsonString();
        set
        {
            JsonNode? n = null;
            // A string that doesn't parse is stored as null, the same as clearing it. No OnChange
            // is fired.
            try { n = value is null ? null : JsonNode.Parse(value); } catch { }
            root["improveUsage"] = n;
            Save(notify: false);
        }
    }

    // MARK: - Exclusions

    // Excluded apps are matched case-insensitively by the engine (see EngineConfig).
    public List<string> ExcludedApps
    {
        get => List("excludedApps");
        set => Set("excludedApps", Array(value));
    }

    public List<string> EnterOffApps
    {
        get => List("enterOffApps");
        set => Set("enterOffApps", Array(value));
    }

    public List<string> CustomApps
    {
        get => List("customApps");
        set => Set("customApps", Array(value));
    }

    /// <summary>exe name -> path the app was added from.</summary>
    public Dictionary<string, string> AppPaths
    {
        get => Map("appPaths");
        set
        {
            var o = new JsonObject();
            foreach (var (k, v) in value) o[k] = v;
            Set("appPaths", o);
        }
    }

    /// <summary>
    /// Exact duplicates are removed with a case-sensitive comparison, so "App" and "app" both stay.
    /// </summary>
    private static JsonArray Array(IEnumerable<string> items) =>
        new(items.Distinct().Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());

    public void SetListed(string key, string exe, bool listed)
    {
        var c = List(key);
        // Nothing is written or announced when the app is already in the requested state. Contains
        // is case-sensitive.
        if (listed == c.Contains(exe)) return;
        if (listed) c.Add(exe); else c.Remove(exe);
        Set(key, Array(c));
    }

    // MARK: - Personalised dictionary

    public Dictionary<string, List<string>> KeptWords =>
        root["keptWords"] is JsonObject o
            ? o.ToDictionary(p => p.Key, p => p.Value is JsonArray a
                ? a.Select(n => n is JsonValue v && v.TryGetValue(out string? s) ? s : null).OfType<string>().ToList() : [])
            : [];

    public void AddKeptWord(string word, string language, bool always = false)
    {
        // always adds the word even when RememberKept is off.
        if (!RememberKept && !always) return;
        var map = KeptWords;
        List<string> list = map.TryGetValue(language, out var l) ? l : [];
        // Words are stored in their lower-case form, so the duplicate check compares that form.
        string w = word.ToLowerInvariant();
        if (list.Contains(w)) return;
        list.Add(w);
        // Capped at 2000 words, keeping the newest. With 2001 words, the oldest one is dropped.
        if (list.Count > 2000) list = list.Skip(list.Count - 2000).ToList();
        map[language] = list;
        var o = new JsonObject();
        // The whole keptWords object is rebuilt from the parsed map. A language whose value wasn't
        // an array is written back as an empty array.
        foreach (var (k, v) in map) o[k] = new JsonArray(v.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
        Set("keptWords", o);
    }

    public void RemoveKeptWord(string word, string language)
    {
        var map = KeptWords;
        // The word is matched exactly as given, so it has to be in its stored form to be removed.
        if (!map.TryGetValue(language, out var list) || !list.Remove(word)) return;
        var o = new JsonObject();
        foreach (var (k, v) in map) o[k] = new JsonArray(v.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
        Set("keptWords", o);
    }

    /// <summary>
    /// This is a snapshot: each property is read once here, and later changes need a new
    /// EngineConfig. "layoutfix-ui" is always excluded, whatever the user lists, and both app sets
    /// match without regard to case.
    /// </summary>
    public EngineConfig EngineConfig(IEnumerable<string> installed) => new()
    {
        Enabled = Enabled,
        CorrectionMode = CorrectionMode,
        AutoSwitchAfterCorrection = AutoSwitch,
        AutoCorrectSuggestions = AutoCorrectSuggestions,
        AutoLanguageSwitch = AutoLanguageSwitch,
        Sensitivity = Sensitivity,
        EnterProtection = EnterProtection,
        BlockModifiedEnter = BlockModifiedEnter,
        BlockControlEnterEquivalents = BlockControlEnter,
        BlockEnterOnSuggestions = BlockOnSuggestions,
        TrustUntrackedVerification = TrustUnverifiable,
        PreferredLayoutIDs = EngineLayoutIDs(installed),
        MainLanguage = MainLanguage,
        CorrectionHotkey = CorrectionHotkey,
        KeepHotkey = KeepHotkey,
        FixCapitalization = FixCapitalization,
        ImproveEnabled = ImproveEnabled,
        ImproveHotkey = ImproveHotkey,
        TranslateEnabled = TranslateEnabled,
        TranslateHotkey = TranslateHotkey,
        ExcludedApps = new(ExcludedApps.Append("layoutfix-ui"), StringComparer.OrdinalIgnoreCase),
        EnterProtectionDisabledApps = new(EnterOffApps, StringComparer.OrdinalIgnoreCase),
    };
}
