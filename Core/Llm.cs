namespace LayoutFix.Core;

/// <summary>The AI services Improve Text and Translate can use. The first member is the fallback
/// for a stored value this version doesn't know.</summary>
public enum LlmProvider { Anthropic, OpenAI, Gemini, OpenRouter, Community, Ollama }

public static class LlmProviders
{
    /// <summary>
    /// The rows of the AI Service page. Community and Ollama are both shown as "Other
    /// (OpenAI-compatible)", so only Community is listed; Ollama stays a valid stored value and works
    /// the same way.
    /// </summary>
    public static IReadOnlyList<LlmProvider> All { get; } =
        [LlmProvider.Anthropic, LlmProvider.OpenAI, LlmProvider.Gemini, LlmProvider.OpenRouter, LlmProvider.Community];

    /// <summary>The stable id that keys settings.json and the key store; never change one.</summary>
    public static string RawValue(LlmProvider p) => p switch
    {
        LlmProvider.Anthropic => "anthropic",
        LlmProvider.OpenAI => "openai",
        LlmProvider.Gemini => "gemini",
        LlmProvider.OpenRouter => "openrouter",
        LlmProvider.Community => "community",
        _ => "ollama",
    };

    /// <summary>Null for a string no provider stores.</summary>
    public static LlmProvider? FromRawValue(string? raw) =>
        Enum.GetValues<LlmProvider>().Where(p => RawValue(p) == raw).Select(p => (LlmProvider?)p).FirstOrDefault();

    /// <summary>The hosted services refuse a request without a key; an OpenAI-compatible server
    /// the user runs or names often needs none.</summary>
    public static bool NeedsKey(LlmProvider p) => p is not (LlmProvider.Community or LlmProvider.Ollama);

    /// <summary>Empty for an OpenAI-compatible server: its models are whatever it serves, so the
    /// user has to name one.</summary>
    public static string DefaultModel(LlmProvider p) => p switch
    {
        LlmProvider.Anthropic => "claude-sonnet-4-5",
        LlmProvider.OpenAI => "gpt-4.1-mini",
        LlmProvider.Gemini => "gemini-2.5-flash",
        LlmProvider.OpenRouter => "anthropic/claude-sonnet-4.5",
        _ => "",
    };

    /// <summary>
    /// The API root that <see cref="LlmClient"/> appends the endpoint path to: the base URL each
    /// service's own SDK uses. For the OpenAI chat API that root includes the version ("…/v1"),
    /// because compatible servers put it in different places, and the client appends
    /// "/chat/completions"; Anthropic's is the host, with "/v1/messages" appended; Gemini's is the
    /// host, with "/v1beta/models/{model}:generateContent" appended. A trailing slash is ignored.
    /// The OpenAI-compatible entry defaults to a local Ollama.
    /// </summary>
    public static string DefaultBaseUrl(LlmProvider p) => p switch
    {
        LlmProvider.Anthropic => "https://api.anthropic.com",
        LlmProvider.OpenAI => "https://api.openai.com/v1",
        LlmProvider.Gemini => "https://generativelanguage.googleapis.com",
        LlmProvider.OpenRouter => "https://openrouter.ai/api/v1",
        _ => "http://localhost:11434/v1",
    };
}

/// <summary>Why a request failed; LlmText.Describe turns each into a sentence.</summary>
public enum LlmErrorKind { Network, AuthFailed, ModelUnavailable, Overloaded, Refusal, EmptyResponse, BadAddress, Other }

/// <summary>
/// A failed request. Neither Message nor Detail ever holds the text that was sent, so both are safe
/// to show; the log still records only Kind and Status.
/// </summary>
public sealed class LlmException(LlmErrorKind kind, string model, int status = 0, string detail = "")
    : Exception(kind + (status != 0 ? $" ({status})" : "") + (detail.Length > 0 ? ": " + detail : ""))
{
    public LlmErrorKind Kind { get; } = kind;
    /// <summary>The model the request named.</summary>
    public string Model { get; } = model;
    /// <summary>The HTTP status, or 0 when no answer came.</summary>
    public int Status { get; } = status;
    /// <summary>A short reason: the service's own message, the network failure, or the address
    /// that isn't one.</summary>
    public string Detail { get; } = detail;
}

/// <summary>What one request cost, as the service reported it.</summary>
/// <param name="Model">The model that answered, as the service names it.</param>
/// <param name="CostUsd">Estimated from Anthropic's prices for Claude, reported by OpenRouter,
/// otherwise null (unknown, not free).</param>
public sealed record LlmUsage(string Model, long InputTokens, long OutputTokens, double? CostUsd);

public static class LlmPrompts
{
    /// <summary>The instruction Translate sends with the text; the language is its English name.</summary>
    public static string Translate(string languageName) =>
        $"Translate the text the user sends you into {languageName}. Keep its meaning, tone and formatting " +
        "(line breaks, lists, names, numbers, links, emojis). Return only the translation — no quotes, notes or explanations.";
}
