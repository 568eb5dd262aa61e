using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LayoutFix.Core;

/// <summary>Requests and tokens counted together, and what the priced ones cost.</summary>
/// <param name="CostUsd">The sum over the requests whose cost was known; null when none was.</param>
public sealed record UsageTotals(long Requests = 0, long InputTokens = 0, long OutputTokens = 0, double? CostUsd = null)
{
    [JsonIgnore] public long Tokens => InputTokens + OutputTokens;

    public static UsageTotals operator +(UsageTotals a, UsageTotals b) => new(
        a.Requests + b.Requests, a.InputTokens + b.InputTokens, a.OutputTokens + b.OutputTokens,
        a.CostUsd is null && b.CostUsd is null ? null : (a.CostUsd ?? 0) + (b.CostUsd ?? 0));

    /// <summary>"$0.0123" (cents and less need four places, a dollar and more two), or null when
    /// nothing counted had a price.</summary>
    public string? CostText() => CostUsd is double c
        ? "$" + c.ToString(c < 1 ? "F4" : "F2", CultureInfo.InvariantCulture) : null;
}

/// <summary>
/// The running count behind the Usage card, kept in settings.json: totals by calendar month (all
/// time is their sum) and by the key the caller gives, one per provider and model.
/// </summary>
public sealed class UsageLedger
{
    private static readonly JsonSerializerOptions json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    // Only counts are kept, never text. Months are keyed "yyyy-MM".
    [JsonInclude] private Dictionary<string, UsageTotals> Months { get; set; } = [];
    [JsonInclude] private Dictionary<string, UsageTotals> Models { get; set; } = [];

    public void Record(string key, LlmUsage usage, DateTime at)
    {
        var one = new UsageTotals(1, usage.InputTokens, usage.OutputTokens, usage.CostUsd);
        Add(Months, MonthKey(at), one);
        Add(Models, key, one);
    }

    public UsageTotals ThisMonth(DateTime now) => Months.GetValueOrDefault(MonthKey(now)) ?? new();

    [JsonIgnore] public UsageTotals AllTime => Months.Values.Aggregate(new UsageTotals(), (a, b) => a + b);

    [JsonIgnore] public IReadOnlyDictionary<string, UsageTotals> ByModel => Models;

    public void Reset() { Months.Clear(); Models.Clear(); }

    public string? ToJson() => JsonSerializer.Serialize(this, json);

    /// <summary>Null for no text, or text that isn't a ledger.</summary>
    public static UsageLedger? FromJson(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            if (JsonSerializer.Deserialize<UsageLedger>(text, json) is not { } ledger) return null;
            // An explicit null in either map reads as an empty one.
            ledger.Months ??= [];
            ledger.Models ??= [];
            return ledger;
        }
        catch (JsonException) { return null; }
    }

    private static string MonthKey(DateTime at) => at.ToString("yyyy-MM", CultureInfo.InvariantCulture);

    private static void Add(Dictionary<string, UsageTotals> map, string key, UsageTotals one) =>
        map[key] = map.GetValueOrDefault(key) is { } t ? t + one : one;
}
