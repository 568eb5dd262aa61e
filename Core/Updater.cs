using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace LayoutFix.Core;

/// <summary>
/// Checks the LayoutFix website for a newer version, downloads it, checks its SHA-256 and starts it
/// in place of this one; it also sends the install statistics once per version.
/// </summary>
public sealed class Updater
{
    /// <summary>Whether a found update installs by itself or waits for Install Now.</summary>
    public enum UpdateMode { Automatic, Manual }

    /// <summary>Where the update job stands; the Updates page shows one line for each.</summary>
    public enum Phase { Idle, Checking, UpToDate, Available, Downloading, Ready, Failed }

    /// <summary>A newer version as the update manifest describes it.</summary>
    public sealed record Release(string Version, string Url, string Sha256);

    private const string Offline = "Can't reach the LayoutFix website.";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private static readonly JsonSerializerOptions Json = JsonSerializerOptions.Web;

    private readonly string server, folder, version;
    private readonly Func<string> getMode;
    private readonly Action<string> setMode;
    private readonly Func<bool> sendStats;
    private readonly Func<string> statsSent;
    private readonly Action<string> setStatsSent;
    private readonly Func<bool> typingIdle;
    private readonly Action quit;
    private readonly SynchronizationContext? sync = SynchronizationContext.Current;
    private Timer? checkTimer, idleTimer;

    /// <summary>
    /// Uses the website at <paramref name="server"/>, downloads into <paramref name="folder"/>\Updates,
    /// and compares against the running <paramref name="version"/>. The stored mode is "automatic" or
    /// "manual"; <paramref name="typingIdle"/> says whether an automatic install may start now, and
    /// <paramref name="quit"/> ends this program once the new version has started.
    /// </summary>
    public Updater(string server, string folder, string version, Func<string> getMode, Action<string> setMode,
                   Func<bool> sendStats, Func<string> statsSent, Action<string> setStatsSent,
                   Func<bool> typingIdle, Action quit)
    {
        this.server = server.TrimEnd('/');
        this.folder = Path.Combine(folder, "Updates");
        this.version = version;
        (this.getMode, this.setMode, this.sendStats, this.statsSent, this.setStatsSent, this.typingIdle, this.quit) =
            (getMode, setMode, sendStats, statsSent, setStatsSent, typingIdle, quit);
    }

    /// <summary>Fires, on the creating thread's context when it had one, whenever the state changes.</summary>
    public event Action? Changed;

    /// <summary>The stored update mode.</summary>
    public UpdateMode Mode
    {
        get => getMode() == "manual" ? UpdateMode.Manual : UpdateMode.Automatic;
        set => setMode(value == UpdateMode.Manual ? "manual" : "automatic");
    }

    /// <summary>Where the update job stands.</summary>
    public Phase State { get; private set; }

    /// <summary>The newer version found by the last check, if any.</summary>
    public Release? Available { get; private set; }

    /// <summary>Why the job failed, in a short sentence.</summary>
    public string? Error { get; private set; }

    /// <summary>When the website last answered a check.</summary>
    public DateTime? LastCheck { get; private set; }

    /// <summary>Sends the install statistics if due, checks now and every 6 hours, and watches for a
    /// typing pause to install a ready update in automatic mode.</summary>
    public void Start()
    {
        _ = SendStats();
        checkTimer = new Timer(_ => Post(() => _ = Check(false)), null, TimeSpan.Zero, TimeSpan.FromHours(6));
        idleTimer = new Timer(_ => Post(Tick), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    /// <summary>Reads the update manifest; in automatic mode a newer version is then downloaded.</summary>
    /// <param name="manual">Asked for by the user. A background check that fails leaves the state as it
    /// was, because the next check may well succeed and an error nobody asked for only worries.</param>
    public async Task Check(bool manual)
    {
        if (State is Phase.Checking or Phase.Downloading) return;
        var (before, beforeError) = (State, Error);
        Set(Phase.Checking);
        try
        {
            var found = await Http.GetFromJsonAsync<Release>($"{server}/api/update/manifest", Json);
            if (found is null || !System.Version.TryParse(found.Version, out var offered)) throw new FormatException();
            LastCheck = DateTime.Now;
            if (offered <= System.Version.Parse(version))
            {
                Available = null;
                Set(Phase.UpToDate);
                return;
            }
            Available = found;
            Set(Phase.Available);
        }
        catch (Exception e)
        {
            if (manual) Set(Phase.Failed, e is HttpRequestException or TaskCanceledException ? Offline : "The update information couldn't be read.");
            else Set(before, beforeError);
            return;
        }
        if (Mode == UpdateMode.Automatic) await Fetch();
    }

    /// <summary>Downloads the available version if needed, checks its hash, starts it and ends this program.</summary>
    public async void InstallNow()
    {
        if (State is Phase.Checking or Phase.Downloading || await Fetch() is not { } path) return;
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch { Set(Phase.Failed, "The update couldn't be started."); return; }
        quit();
    }

    private void Tick()
    {
        if (Mode != UpdateMode.Automatic) return;
        // Available in automatic mode means the mode was switched after a manual-mode check.
        if (State == Phase.Available) _ = Fetch();
        else if (State == Phase.Ready && typingIdle()) InstallNow();
    }

    /// <summary>The verified file of the available version, downloaded unless already there; null after a failure.</summary>
    private async Task<string?> Fetch()
    {
        if (Available is not { } release) return null;
        Set(Phase.Downloading);
        try
        {
            var url = new Uri(new Uri(server + "/"), release.Url);
            var path = Path.Combine(folder, Path.GetFileName(url.LocalPath));
            if (!await Matches(path, release.Sha256))
            {
                Directory.CreateDirectory(folder);
                await using (var body = await Http.GetStreamAsync(url))
                await using (var file = File.Create(path))
                    await body.CopyToAsync(file);
                if (!await Matches(path, release.Sha256))
                {
                    File.Delete(path);
                    Set(Phase.Failed, "The downloaded update was damaged. Try again later.");
                    return null;
                }
            }
            Set(Phase.Ready);
            return path;
        }
        catch (Exception e)
        {
            Set(Phase.Failed, e is HttpRequestException or TaskCanceledException ? Offline : "The update couldn't be saved.");
            return null;
        }
    }

    private static async Task<bool> Matches(string path, string sha256)
    {
        if (!File.Exists(path)) return false;
        await using var file = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(file)).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Tells the website this version's number, the Windows build and the processor type, once per version.</summary>
    private async Task SendStats()
    {
        if (!sendStats() || statsSent() == version) return;
        try
        {
            var body = new { version, windows = Environment.OSVersion.Version.ToString(), cpu = RuntimeInformation.OSArchitecture.ToString() };
            using var response = await Http.PostAsJsonAsync($"{server}/api/stats", body, Json);
            if (response.IsSuccessStatusCode) setStatsSent(version);
        }
        catch { } // Statistics are best effort: the next start tries again.
    }

    private void Set(Phase phase, string? error = null)
    {
        (State, Error) = (phase, error);
        Post(() => Changed?.Invoke());
    }

    private void Post(Action action)
    {
        if (sync is null) action();
        else sync.Post(_ => action(), null);
    }
}
