using System.Net;
using System.Net.Sockets;
using LayoutFix.Core;
using StubServer;

namespace LayoutFix.Tests;

/// <summary>LlmClient against the AI stand-in (started here on a free loopback port), the usage
/// ledger and the translation cycle.</summary>
public class AiTests
{
    const string Prompt = "Fix the text.";
    // Words: 3 in the prompt + 10 in the text go in, 9 come out.
    const string Messy = "i hope  your doing well ,lets meet. see you tomorow";
    const string Tidied = "I hope your doing well,lets meet. See you tomorow.";

    /// <summary>The stand-in serves each wire format at the path its service uses under its base address.</summary>
    static string BaseUrl(StubHost host, LlmProvider p) =>
        p is LlmProvider.Anthropic or LlmProvider.Gemini ? host.BaseUrl : host.BaseUrl + "/v1";

    static Task<(string Text, LlmUsage? Usage)> Ask(StubHost host, LlmProvider p, string model, string? key, string text = Messy, string prompt = Prompt) =>
        new LlmClient(p, model, BaseUrl(host, p), key, prompt).ImproveAsync(text);

    [Theory]
    [InlineData(LlmProvider.Anthropic, "claude-haiku-4-5", (13 * 1 + 9 * 5) / 1e6)]   // Anthropic's prices for Haiku 4.5
    [InlineData(LlmProvider.OpenRouter, "m1", 13 * 2e-6 + 9 * 8e-6)]                 // the cost the stand-in reports
    [InlineData(LlmProvider.OpenAI, "m1", null)]
    [InlineData(LlmProvider.Gemini, "m1", null)]
    [InlineData(LlmProvider.Ollama, "m2", null)]
    public async Task EachWireFormat_GivesTheReplyAndTheUsage(LlmProvider provider, string model, double? cost)
    {
        using var host = StubHost.Start("--key", "k", "--models", "claude-haiku-4-5,m1,m2");
        var (text, usage) = await Ask(host, provider, model, "k");
        Assert.Equal(Tidied, text);
        Assert.NotNull(usage);
        Assert.Equal((model, 13L, 9L), (usage.Model, usage.InputTokens, usage.OutputTokens));
        if (cost is null) Assert.Null(usage.CostUsd);
        else Assert.Equal(cost.Value, usage.CostUsd!.Value, 1e-12);
    }

    [Fact]
    public async Task TranslatePrompt_WithoutKey_OnAServerThatNeedsNone()
    {
        using var host = StubHost.Start("--models", "m1");
        var (text, _) = await Ask(host, LlmProvider.Community, "m1", null, "good morning", LlmPrompts.Translate("Hebrew"));
        Assert.Equal("[Hebrew] good morning", text);
        (text, _) = await Ask(host, LlmProvider.Gemini, "m1", "any", "good morning", LlmPrompts.Translate("Portuguese (Brazil)"));
        Assert.Equal("[Portuguese (Brazil)] good morning", text);
    }

    [Theory]
    [InlineData(LlmProvider.Anthropic, "wrong")]
    [InlineData(LlmProvider.OpenAI, "wrong")]
    [InlineData(LlmProvider.Gemini, "wrong")]
    [InlineData(LlmProvider.Community, null)]   // no key: no bearer header at all
    public async Task AnotherKey_IsAuthFailed(LlmProvider provider, string? key)
    {
        using var host = StubHost.Start("--key", "k", "--models", "m1");
        var e = await Assert.ThrowsAsync<LlmException>(() => Ask(host, provider, "m1", key));
        Assert.Equal((LlmErrorKind.AuthFailed, 401), (e.Kind, e.Status));
        Assert.DoesNotContain("hope", e.Message + e.Detail);
    }

    [Theory]
    [InlineData(LlmProvider.Anthropic)]
    [InlineData(LlmProvider.OpenRouter)]
    [InlineData(LlmProvider.Gemini)]
    public async Task AnotherModel_IsModelUnavailable(LlmProvider provider)
    {
        using var host = StubHost.Start("--key", "k", "--models", "m1,m2");
        var e = await Assert.ThrowsAsync<LlmException>(() => Ask(host, provider, "gpt-0", "k"));
        Assert.Equal((LlmErrorKind.ModelUnavailable, "gpt-0", 404), (e.Kind, e.Model, e.Status));
        Assert.Contains("gpt-0", e.Detail);
    }

    [Theory]
    [InlineData("localhost:11434/v1")]
    [InlineData("ftp://example.com/v1")]
    [InlineData("not an address")]
    public async Task AnAddressThatIsNotHttp_IsBadAddress(string address)
    {
        var e = await Assert.ThrowsAsync<LlmException>(() => new LlmClient(LlmProvider.Community, "m1", address, null, Prompt).ImproveAsync(Messy));
        Assert.Equal((LlmErrorKind.BadAddress, address), (e.Kind, e.Detail));
    }

    [Fact]
    public async Task NoServer_IsNetwork_AndNoModel_IsModelUnavailable()
    {
        // A port that was free a moment ago has nobody listening on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var e = await Assert.ThrowsAsync<LlmException>(() => new LlmClient(LlmProvider.Ollama, "m1", $"http://127.0.0.1:{port}/v1", null, Prompt).ImproveAsync(Messy));
        Assert.Equal((LlmErrorKind.Network, 0), (e.Kind, e.Status));
        Assert.NotEmpty(e.Detail);
        e = await Assert.ThrowsAsync<LlmException>(() => new LlmClient(LlmProvider.Community, "", $"http://127.0.0.1:{port}/v1", null, Prompt).ImproveAsync(Messy));
        Assert.Equal(LlmErrorKind.ModelUnavailable, e.Kind);
    }

    [Fact]
    public void Providers_RoundTripTheirIds_AndListNoTitleTwice()
    {
        foreach (var p in Enum.GetValues<LlmProvider>())
            Assert.Equal(p, LlmProviders.FromRawValue(LlmProviders.RawValue(p)));
        Assert.Null(LlmProviders.FromRawValue("claude"));
        Assert.Single(LlmProviders.All, p => p is LlmProvider.Community or LlmProvider.Ollama);
        Assert.All(LlmProviders.All.Where(LlmProviders.NeedsKey), p => Assert.StartsWith("https://", LlmProviders.DefaultBaseUrl(p)));
        Assert.Equal("", LlmProviders.DefaultModel(LlmProvider.Community));
    }

    // ───── Usage ─────

    static readonly DateTime March = new(2026, 3, 14), February = new(2026, 2, 27);

    [Fact]
    public void Ledger_CountsThisMonth_AllTime_AndPerModel()
    {
        var ledger = new UsageLedger();
        ledger.Record("Claude (Anthropic) · claude-haiku-4-5", new LlmUsage("claude-haiku-4-5", 100, 50, 0.01), February);
        ledger.Record("OpenAI · m1", new LlmUsage("m1", 10, 5, null), March);
        ledger.Record("OpenAI · m1", new LlmUsage("m1", 20, 7, null), March);

        var month = ledger.ThisMonth(March);
        Assert.Equal((2L, 30L, 12L, 42L), (month.Requests, month.InputTokens, month.OutputTokens, month.Tokens));
        Assert.Null(month.CostText());
        Assert.Equal((3L, 192L), (ledger.AllTime.Requests, ledger.AllTime.Tokens));
        Assert.Equal("$0.0100", ledger.AllTime.CostText());
        Assert.Equal(2, ledger.ByModel.Count);
        Assert.Equal(2, ledger.ByModel["OpenAI · m1"].Requests);

        var back = UsageLedger.FromJson(ledger.ToJson());
        Assert.NotNull(back);
        Assert.Equal(ledger.AllTime, back.AllTime);
        Assert.Equal(month, back.ThisMonth(March));
        Assert.Equal(ledger.ByModel["OpenAI · m1"], back.ByModel["OpenAI · m1"]);

        ledger.Reset();
        Assert.Equal((0L, 0), (ledger.AllTime.Requests, ledger.ByModel.Count));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("not json")]
    [InlineData("[1, 2]")]
    public void Ledger_FromUnreadableText_IsNull(string? text) => Assert.Null(UsageLedger.FromJson(text));

    [Fact]
    public void CostText_HasFourPlacesUnderADollar() =>
        Assert.Equal(("$0.0123", "$12.50"), (new UsageTotals(1, 1, 1, 0.01234).CostText(), new UsageTotals(1, 1, 1, 12.5).CostText()));

    // ───── Translation cycle ─────

    [Fact]
    public void HebrewText_GoesToEnglish_ThenBackToTheOriginal()
    {
        var cycle = new TranslationCycle("שלום, מה שלומך? OK", ["en", "he"]);
        Assert.Equal(("he", "en", false, "he"), (cycle.Source, cycle.Target, cycle.IsOriginal, cycle.Next));
        cycle.LastOutput = "Hello, how are you? OK";
        Assert.True(cycle.Continues("Hello, how are you? OK\r\n"));
        cycle.Advance();
        Assert.Equal(("he", true, "en"), (cycle.Target, cycle.IsOriginal, cycle.Next));
        Assert.True(cycle.Continues("שלום, מה שלומך? OK"));
        Assert.False(cycle.Continues("something else"));
        cycle.Advance();
        Assert.Equal("en", cycle.Target);
    }

    [Fact]
    public void EnglishText_GoesRoundTheChosenLanguages()
    {
        var cycle = new TranslationCycle("Good morning", ["en", "he"]);
        Assert.Equal(("en", "he", "en"), (cycle.Source, cycle.Target, cycle.Next));
        cycle.Advance();
        Assert.True(cycle.IsOriginal);

        var three = new TranslationCycle("Доброе утро", ["en", "he", "ru"]);
        var seen = new List<string>();
        for (int i = 0; i < 3; i++, three.Advance()) seen.Add(three.Target);
        Assert.Equal(["en", "he", "ru"], seen);
        Assert.True(three.IsOriginal is false && three.Target == "en");

        // Arabic isn't chosen: every chosen language comes first, then the original.
        var other = new TranslationCycle("صباح الخير", ["en", "he"]);
        Assert.Equal(("ar", "en", "he"), (other.Source, other.Target, other.Next));
    }
}
