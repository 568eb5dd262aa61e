using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LayoutFix.Core;

/// <summary>
/// One request to an AI service in its own wire format: Anthropic's messages API, Gemini's
/// generateContent, or the OpenAI chat API for every other provider. The prompt goes as the
/// instruction and the text as the user's message.
/// </summary>
public sealed class LlmClient(LlmProvider provider, string model, string baseUrl, string? apiKey, string prompt)
{
    /// <summary>One client for the whole program, so connections are reused; a long rewrite by a
    /// slow model can take a minute.</summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(90) };

    /// <summary>Room for a long rewrite, and within every current Claude model's output limit.</summary>
    private const int MaxTokens = 8192;

    /// <summary>Anthropic's published prices, US dollars per million input and output tokens, matched
    /// by the first fragment the model name contains (so the older Opus models come before the rest).</summary>
    private static readonly (string Fragment, double In, double Out)[] claudePrices =
    [
        ("opus-4-1", 15, 75), ("opus-4-0", 15, 75), ("opus-4-2025", 15, 75), ("3-opus", 15, 75), ("opus", 5, 25),
        ("sonnet", 3, 15), ("haiku-4", 1, 5), ("3-5-haiku", 0.8, 4), ("3-haiku", 0.25, 1.25),
    ];

    /// <summary>The service's reply to the text, and what it reported using.</summary>
    public async Task<(string Text, LlmUsage? Usage)> ImproveAsync(string text)
    {
        string root = baseUrl.Trim().TrimEnd('/');
        if (!Uri.TryCreate(root, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new LlmException(LlmErrorKind.BadAddress, model, detail: baseUrl);
        if (model.Trim().Length == 0)
            throw new LlmException(LlmErrorKind.ModelUnavailable, model, detail: "No model name is set.");

        using var request = Build(root, text);
        int status;
        JsonNode? reply;
        try
        {
            using var response = await http.SendAsync(request);
            status = (int)response.StatusCode;
            string body = await response.Content.ReadAsStringAsync();
            try { reply = JsonNode.Parse(body); } catch (JsonException) { reply = null; }
            if (!response.IsSuccessStatusCode) throw Failure(status, reply, response.ReasonPhrase, text);
        }
        catch (HttpRequestException e) { throw new LlmException(LlmErrorKind.Network, model, detail: Reason(e)); }
        // HttpClient reports its own timeout as a cancellation.
        catch (TaskCanceledException) { throw new LlmException(LlmErrorKind.Network, model, detail: "no answer in time"); }

        try { return Read(reply, status); }
        // A reply of another shape (an HTML page, a different API) makes the indexers throw.
        catch (InvalidOperationException)
        { throw new LlmException(LlmErrorKind.Other, model, status, "the reply isn't in this service's format"); }
    }

    private HttpRequestMessage Build(string root, string text)
    {
        JsonNode user = new JsonObject { ["role"] = "user", ["content"] = text };
        (string path, JsonObject body) = provider switch
        {
            LlmProvider.Anthropic => ("/v1/messages", new JsonObject { ["model"] = model, ["max_tokens"] = MaxTokens, ["messages"] = new JsonArray(user) }),
            LlmProvider.Gemini => ($"/v1beta/models/{Uri.EscapeDataString(model)}:generateContent",
                new JsonObject { ["contents"] = new JsonArray(new JsonObject { ["role"] = "user", ["parts"] = Parts(text) }) }),
            _ => ("/chat/completions", new JsonObject { ["model"] = model, ["messages"] = new JsonArray(user) }),
        };
        // An empty instruction is left out: some services refuse an empty system text.
        if (prompt.Length > 0)
        {
            if (provider == LlmProvider.Anthropic) body["system"] = prompt;
            else if (provider == LlmProvider.Gemini) body["systemInstruction"] = new JsonObject { ["parts"] = Parts(prompt) };
            else body["messages"]!.AsArray().Insert(0, new JsonObject { ["role"] = "system", ["content"] = prompt });
        }
        // OpenRouter reports the cost only when asked.
        if (provider == LlmProvider.OpenRouter) body["usage"] = new JsonObject { ["include"] = true };

        var request = new HttpRequestMessage(HttpMethod.Post, root + path)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        var h = request.Headers;
        if (provider == LlmProvider.Anthropic) h.Add("anthropic-version", "2023-06-01");
        if (!string.IsNullOrEmpty(apiKey))
        {
            if (provider == LlmProvider.Anthropic) h.Add("x-api-key", apiKey);
            else if (provider == LlmProvider.Gemini) h.Add("x-goog-api-key", apiKey);
            else h.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
        }
        return request;
    }

    private static JsonArray Parts(string text) => new(new JsonObject { ["text"] = text });

    private (string, LlmUsage?) Read(JsonNode? r, int status)
    {
        if (r is null) throw new LlmException(LlmErrorKind.Other, model, status, "the reply isn't JSON");
        string? text, stop, answered;
        JsonNode? u;
        long input, output;
        double? cost = null;
        if (provider == LlmProvider.Anthropic)
        {
            text = Join(r["content"]?.AsArray().Where(b => Str(b?["type"]) == "text"));
            stop = Str(r["stop_reason"]);
            if (stop == "refusal") throw new LlmException(LlmErrorKind.Refusal, model, status);
            u = r["usage"];
            (input, output, answered) = (Num(u?["input_tokens"]), Num(u?["output_tokens"]), Str(r["model"]));
            cost = ClaudeCost(answered ?? model, input, output);
        }
        else if (provider == LlmProvider.Gemini)
        {
            var candidate = First(r["candidates"]);
            text = Join(candidate?["content"]?["parts"]?.AsArray());
            stop = Str(candidate?["finishReason"]);
            u = r["usageMetadata"];
            // Gemini bills the thinking tokens as output, but counts them apart.
            (input, output, answered) = (Num(u?["promptTokenCount"]), Num(u?["candidatesTokenCount"]) + Num(u?["thoughtsTokenCount"]), Str(r["modelVersion"]));
        }
        else
        {
            var choice = First(r["choices"]);
            text = Str(choice?["message"]?["content"]);
            stop = Str(choice?["finish_reason"]);
            u = r["usage"];
            (input, output, answered) = (Num(u?["prompt_tokens"]), Num(u?["completion_tokens"]), Str(r["model"]));
            if (provider == LlmProvider.OpenRouter && u?["cost"] is JsonValue c && c.TryGetValue(out double usd)) cost = usd;
        }
        if (string.IsNullOrWhiteSpace(text)) throw new LlmException(LlmErrorKind.EmptyResponse, model, status);
        // A reply cut off at the length limit would replace the user's text with part of it.
        if (stop is "max_tokens" or "length" or "MAX_TOKENS")
            throw new LlmException(LlmErrorKind.Other, model, status, "the reply was cut off at the length limit");
        return (text.Trim(), u is null ? null : new LlmUsage(answered ?? model, input, output, cost));
    }

    /// <summary>Null when the model isn't in Anthropic's price list (or isn't Claude).</summary>
    private static double? ClaudeCost(string model, long input, long output)
    {
        foreach (var (fragment, inPrice, outPrice) in claudePrices)
            if (model.Contains(fragment, StringComparison.OrdinalIgnoreCase)) return (input * inPrice + output * outPrice) / 1_000_000;
        return null;
    }

    /// <summary>The failure an error status stands for. The service's own message is kept as the
    /// Detail unless it quotes the text that was sent.</summary>
    private LlmException Failure(int status, JsonNode? r, string? reason, string sent)
    {
        JsonNode? error = r is JsonObject o ? o["error"] : null;
        string message = Str(error is JsonObject ? error["message"] : error) ?? "";
        string code = error is JsonObject ? Str(error["code"]) ?? Str(error["type"]) ?? "" : "";
        message = message.Trim().Split('\n')[0];
        if (message.Length > 200) message = message[..200] + "…";
        string s = sent.Trim(), quote = s.Length > 24 ? s[..24] : s;
        if (message.Length == 0 || (quote.Length > 0 && message.Contains(quote))) message = reason ?? "";

        bool aboutModel = code == "model_not_found" || (message.Contains("model", StringComparison.OrdinalIgnoreCase)
            && (status == 404 || Regex.IsMatch(message, "not (a )?valid|not found|does not exist|unknown", RegexOptions.IgnoreCase)));
        LlmErrorKind kind = status switch
        {
            401 or 403 => LlmErrorKind.AuthFailed,
            429 or 503 or 529 => LlmErrorKind.Overloaded,
            // Gemini answers a wrong key with 400 API_KEY_INVALID.
            400 when message.Contains("API key", StringComparison.OrdinalIgnoreCase) => LlmErrorKind.AuthFailed,
            400 or 404 when aboutModel => LlmErrorKind.ModelUnavailable,
            _ => LlmErrorKind.Other,
        };
        return new LlmException(kind, model, status, message);
    }

    private static string Reason(HttpRequestException e) => e.HttpRequestError switch
    {
        HttpRequestError.NameResolutionError => "the server name wasn't found",
        HttpRequestError.ConnectionError => "the connection was refused or dropped",
        HttpRequestError.SecureConnectionError => "the secure connection failed",
        _ => e.InnerException?.Message ?? e.Message,
    };

    private static string? Join(IEnumerable<JsonNode?>? parts) =>
        parts is null ? null : string.Concat(parts.Select(p => Str(p?["text"])));

    private static JsonNode? First(JsonNode? n) => n is JsonArray { Count: > 0 } a ? a[0] : null;

    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    private static long Num(JsonNode? n) => n is JsonValue v && v.TryGetValue(out double d) ? (long)d : 0;
}
