using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;

namespace LayoutFix.Core;

/// <summary>The subscription state the LayoutFix website last reported for the signed-in account.</summary>
public abstract record LicenseState
{
    /// <summary>The free trial, running until <paramref name="Ends"/>.</summary>
    public sealed record Trial(DateTimeOffset Ends) : LicenseState;

    /// <summary>A paid subscription whose current period ends at <paramref name="Ends"/>; a cancelled one
    /// also has the date it stops (<paramref name="Cancels"/>).</summary>
    public sealed record Active(DateTimeOffset Ends, DateTimeOffset? Cancels) : LicenseState;

    /// <summary>Neither a trial nor a subscription: ended, or never started.</summary>
    public sealed record Expired : LicenseState;
}

/// <summary>The price text the Account panel shows.</summary>
public static class Pricing
{
    /// <summary>The plans in one phrase, used after "LayoutFix is" and "Subscribe for".</summary>
    public static string Plans => "$2.50/month";
}

/// <summary>
/// The account (licence) client: signs up, signs in and asks the LayoutFix website for the
/// subscription state. The program counts as licensed only by what the website answered.
/// </summary>
public sealed class LicenseManager
{
    private const string Offline = "Can't reach the LayoutFix website. Check your connection and try again.";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions Json = JsonSerializerOptions.Web;

    private readonly string server;
    private readonly string file;
    private readonly SynchronizationContext? sync = SynchronizationContext.Current;
    private Session session;

    /// <summary>The stored session. The device id is random, made once, and kept across sign-outs so
    /// the website can count computers without learning anything about them.</summary>
    private sealed class Session
    {
        public string Device { get; set; } = Guid.NewGuid().ToString("N");
        public string? Email { get; set; }
        public string? Token { get; set; }
        public Subscription? Status { get; set; }
    }

    /// <summary>The subscription state as the website sends it: plan is "trial", "active" or "expired".</summary>
    private sealed record Subscription(string? Plan, DateTimeOffset? Ends, DateTimeOffset? Cancels);

    private sealed record Reply(string? Token, Subscription? Status, string? Error);

    /// <summary>Uses the website at <paramref name="server"/> and keeps the session in
    /// account.json in <paramref name="folder"/>.</summary>
    public LicenseManager(string server, string folder)
    {
        this.server = server.TrimEnd('/');
        file = Path.Combine(folder, "account.json");
        try { session = JsonSerializer.Deserialize<Session>(File.ReadAllText(file), Json) ?? new(); }
        catch { session = new(); }
    }

    /// <summary>Fires, on the creating thread's context when it had one, whenever something the panel shows changes.</summary>
    public event Action? Changed;

    /// <summary>True while a request to the website is running.</summary>
    public bool Busy { get; private set; }

    /// <summary>The website's message for the last refused request, or a short network message.</summary>
    public string? LastError { get; set; }

    /// <summary>True once the website has accepted a sign-up or sign-in on this computer.</summary>
    public bool IsRegistered => session.Token is not null;

    /// <summary>The signed-in account's email.</summary>
    public string? Email => session.Email;

    /// <summary>The subscription state from the website's last answer.</summary>
    public LicenseState Status => IsRegistered && session.Status is { } s ? s.Plan switch
    {
        "trial" when s.Ends is { } e => new LicenseState.Trial(e),
        "active" when s.Ends is { } e => new LicenseState.Active(e, s.Cancels),
        _ => new LicenseState.Expired(),
    } : new LicenseState.Expired();

    /// <summary>True while the website's last answer grants use: a trial or a subscription that hasn't ended.</summary>
    public bool IsLicensed => Status switch
    {
        LicenseState.Trial t => t.Ends > DateTimeOffset.UtcNow,
        LicenseState.Active a => (a.Cancels ?? a.Ends) > DateTimeOffset.UtcNow,
        _ => false,
    };

    /// <summary>Creates an account, which starts the trial, and signs this computer in.</summary>
    public Task Register(string email, string password, Action<bool>? done = null) =>
        Send("register", new { email, password, device = session.Device }, done, email);

    /// <summary>Signs this computer in to an existing account.</summary>
    public Task SignIn(string email, string password, Action<bool>? done = null) =>
        Send("signin", new { email, password, device = session.Device }, done, email);

    /// <summary>Asks the website to mail a password reset link.</summary>
    public Task ForgotPassword(string email, Action<bool>? done = null) =>
        Send("forgot", new { email, device = session.Device }, done);

    /// <summary>Asks the website for the current subscription state of the stored session.</summary>
    public Task Refresh() => IsRegistered
        ? Send("status", new { email = session.Email, token = session.Token, device = session.Device }, null)
        : Task.CompletedTask;

    /// <summary>Forgets the session here and tells the website, without waiting for its answer.</summary>
    public void SignOut()
    {
        if (session.Token is { } token)
            _ = Http.PostAsJsonAsync($"{server}/api/account/signout", new { email = session.Email, token, device = session.Device }, Json);
        Forget();
        LastError = null;
        Raise();
    }

    /// <summary>Opens the website's checkout page in the browser.</summary>
    public void OpenCheckout() => Open("checkout");

    /// <summary>Opens the website's subscription management page in the browser.</summary>
    public void OpenManageSubscription() => Open("manage");

    private void Open(string page)
    {
        try { Process.Start(new ProcessStartInfo($"{server}/{page}?email={Uri.EscapeDataString(Email ?? "")}") { UseShellExecute = true }); }
        catch { LastError = "Couldn't open the browser."; Raise(); }
    }

    /// <param name="email">Set for a sign-up or sign-in, whose answer starts a session.</param>
    private async Task Send(string route, object body, Action<bool>? done, string? email = null)
    {
        Busy = true;
        LastError = null;
        Raise();
        bool ok = false;
        try
        {
            using var response = await Http.PostAsJsonAsync($"{server}/api/account/{route}", body, Json);
            Reply? reply = null;
            // A body that isn't the expected JSON leaves only the status code to go by.
            try { reply = await response.Content.ReadFromJsonAsync<Reply>(Json); } catch { }
            if (!response.IsSuccessStatusCode)
            {
                LastError = reply?.Error ?? $"The LayoutFix website refused the request ({(int)response.StatusCode}).";
                // An unknown session can't become valid again, so it is dropped and the panel offers sign-in.
                if (route == "status" && response.StatusCode == System.Net.HttpStatusCode.Unauthorized) Forget();
            }
            else if (email is not null && reply?.Token is null)
                LastError = "The LayoutFix website's answer couldn't be read.";
            else
            {
                ok = true;
                if (email is not null) (session.Email, session.Token) = (email, reply!.Token);
                if (reply?.Status is { } status) session.Status = status;
                Save();
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { LastError = Offline; }
        Busy = false;
        Raise();
        Post(() => done?.Invoke(ok));
    }

    private void Forget()
    {
        (session.Email, session.Token, session.Status) = (null, null, null);
        Save();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(session, Json));
        }
        catch { } // The session then lasts until the program ends; the next sign-in tries again.
    }

    private void Raise() => Post(() => Changed?.Invoke());

    private void Post(Action action)
    {
        if (sync is null) action();
        else sync.Post(_ => action(), null);
    }
}
