using LayoutFix.Core;
using StubServer;

namespace LayoutFix.Tests;

/// <summary>The account client and the updater against the website's stand-in.</summary>
public sealed class AccountTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("lf-account-").FullName;
    private readonly string update;

    public AccountTests()
    {
        update = Path.Combine(folder, "LayoutFix-setup.exe");
        File.WriteAllBytes(update, [1, 2, 3, 4, 5]);
    }

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task Register_and_sign_in_are_refused_and_leave_the_account_unregistered()
    {
        // Changed is posted through the creating thread's context; without one it runs inline, so
        // the count is settled when each request's task completes.
        SynchronizationContext.SetSynchronizationContext(null);
        using var host = StubHost.Start();
        var license = new LicenseManager(host.BaseUrl, folder);
        int changes = 0;
        license.Changed += () => changes++;
        bool? outcome = null;

        await license.Register("a@example.com", "password1", ok => outcome = ok);
        Assert.False(outcome);
        Assert.False(string.IsNullOrEmpty(license.LastError));
        Assert.False(license.Busy);
        Assert.True(changes >= 2);

        outcome = null;
        license.LastError = null;
        await license.SignIn("a@example.com", "password1", ok => outcome = ok);
        Assert.False(outcome);
        Assert.NotNull(license.LastError);
        Assert.False(license.Busy);
        Assert.False(license.IsRegistered);
        Assert.False(license.IsLicensed);
        Assert.IsType<LicenseState.Expired>(license.Status);
    }

    [Fact]
    public async Task A_newer_version_is_offered_then_downloaded_and_verified()
    {
        using var host = StubHost.Start("--update-file", update, "--update-version", "9.9.9");
        string mode = "manual";
        var updater = Make(host.BaseUrl, () => mode);

        await updater.Check(manual: true);
        Assert.Equal(Updater.Phase.Available, updater.State);
        Assert.Equal("9.9.9", updater.Available?.Version);
        Assert.NotNull(updater.LastCheck);

        mode = "automatic";
        await updater.Check(manual: false);
        Assert.Equal(Updater.Phase.Ready, updater.State);
        Assert.Equal(File.ReadAllBytes(update), File.ReadAllBytes(Path.Combine(folder, "data", "Updates", "LayoutFix-setup.exe")));
    }

    [Fact]
    public async Task The_running_version_is_up_to_date()
    {
        using var host = StubHost.Start("--update-file", update, "--update-version", "1.2.3");
        var updater = Make(host.BaseUrl, () => "automatic");
        await updater.Check(manual: true);
        Assert.Equal(Updater.Phase.UpToDate, updater.State);
        Assert.Null(updater.Available);
    }

    [Fact]
    public async Task A_file_that_does_not_match_its_hash_or_a_missing_server_fails()
    {
        using var host = StubHost.Start("--update-file", update, "--update-version", "9.9.9");
        string mode = "manual";
        var updater = Make(host.BaseUrl, () => mode);
        await updater.Check(manual: true);
        // The manifest's hash was fixed by the first request, so the file no longer matches it.
        File.WriteAllBytes(update, [9, 9, 9]);
        mode = "automatic";
        await updater.Check(manual: true);
        Assert.Equal(Updater.Phase.Failed, updater.State);
        Assert.NotNull(updater.Error);
        Assert.False(File.Exists(Path.Combine(folder, "data", "Updates", "LayoutFix-setup.exe")));

        string gone;
        using (var closed = StubHost.Start()) gone = closed.BaseUrl;
        var offline = Make(gone, () => "automatic");
        await offline.Check(manual: true);
        Assert.Equal(Updater.Phase.Failed, offline.State);
        Assert.NotNull(offline.Error);
    }

    private Updater Make(string server, Func<string> mode) =>
        new(server, Path.Combine(folder, "data"), "1.2.3", mode, _ => { }, () => false, () => "", _ => { }, () => false, () => { });
}
