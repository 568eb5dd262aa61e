// STAND-IN: not part of the program. It answers in place of the AI services so that LlmClient can be
// driven here: Anthropic's messages API (base address = this server), the OpenAI chat API (base
// address = this server + "/v1") and Gemini's generateContent (base address = this server).
// Options: --key K (the only key accepted; none given: any key or none) and --models a,b (the only
// models served; none given: any). The reply is computed from the request: an instruction to
// translate gives the text marked with the language it names; anything else gives the text tidied.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StubServer;

public static class Ai
{
    private enum Wire { Anthropic, Chat, Gemini }

    /// <summary>The stand-in's prices for its OpenRouter-style cost, US dollars per token.</summary>
    private const double InputPrice = 2e-6, OutputPrice = 8e-6;

    public static bool Handle(HttpListenerContext context, IReadOnlyDictionary<string, string> options)
    {
        var request = context.Request;
        string path = request.Url!.AbsolutePath;
        Match gemini = Regex.Match(path, "^/v1beta/models/([^/]+):generateContent$");
        Wire? wire = path == "/v1/messages" ? Wire.Anthropic : path == "/v1/chat/completions" ? Wire.Chat
            : gemini.Success ? Wire.Gemini : null;
        if (wire is not { } w) return false;

        JsonNode? body = null;
        try { body = JsonNode.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd()); } catch { }
        string? key = w switch
        {
            Wire.Anthropic => request.Headers["x-api-key"],
            Wire.Gemini => request.Headers["x-goog-api-key"] ?? request.QueryString["key"],
            _ => request.Headers["Authorization"] is { } a && a.StartsWith("Bearer ") ? a[7..] : null,
        };
        string model = w == Wire.Gemini ? Uri.UnescapeDataString(gemini.Groups[1].Value) : Str(body?["model"]) ?? "";

        int status;
        JsonNode reply;
        if (options.TryGetValue("key", out var expected) && key != expected)
            (status, reply) = (401, Error(w, 401, "authentication_error", "invalid_api_key", "UNAUTHENTICATED", "The API key is missing or not valid."));
        else if (options.TryGetValue("models", out var served) && !served.Split(',').Select(m => m.Trim()).Contains(model))
            (status, reply) = (404, Error(w, 404, "not_found_error", "model_not_found", "NOT_FOUND", w switch
            {
                Wire.Anthropic => $"model: {model}",
                Wire.Gemini => $"models/{model} is not found for API version v1beta, or is not supported for generateContent.",
                _ => $"The model `{model}` does not exist or you do not have access to it.",
            }));
        else if (request.HttpMethod != "POST" || body is null)
            (status, reply) = (400, Error(w, 400, "invalid_request_error", "invalid_request", "INVALID_ARGUMENT", "Expected a POST with a JSON body."));
        else
            (status, reply) = (200, Answer(w, model, body));

        Console.WriteLine($"stub ai: {w} model {model} -> {status}");
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        byte[] bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
        context.Response.OutputStream.Write(bytes);
        return true;
    }

    /// <summary>The reply in the request's own wire format, with word counts as token counts.</summary>
    private static JsonNode Answer(Wire wire, string model, JsonNode body)
    {
        string instruction, text;
        if (wire == Wire.Gemini)
        {
            instruction = Texts(body["systemInstruction"]?["parts"]);
            text = Texts(body["contents"]?.AsArray().LastOrDefault()?["parts"]);
        }
        else
        {
            var messages = body["messages"]?.AsArray() ?? [];
            instruction = wire == Wire.Anthropic ? Str(body["system"]) ?? ""
                : string.Join("\n", messages.Where(m => Str(m?["role"]) == "system").Select(m => Str(m?["content"])));
            text = Str(messages.LastOrDefault(m => Str(m?["role"]) == "user")?["content"]) ?? "";
        }
        Match translate = Regex.Match(instruction, @"\bTranslate\b.*?\binto ([^.\n]+)\.", RegexOptions.IgnoreCase);
        string output = translate.Success ? $"[{translate.Groups[1].Value.Trim()}] {text.Trim()}" : Tidy(text);
        int input = Words(instruction) + Words(text), produced = Words(output);

        return wire switch
        {
            Wire.Anthropic => new JsonObject
            {
                ["id"] = "msg_stub", ["type"] = "message", ["role"] = "assistant", ["model"] = model,
                ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = output }),
                ["stop_reason"] = "end_turn",
                ["usage"] = new JsonObject { ["input_tokens"] = input, ["output_tokens"] = produced },
            },
            Wire.Gemini => new JsonObject
            {
                ["candidates"] = new JsonArray(new JsonObject
                {
                    ["content"] = new JsonObject { ["role"] = "model", ["parts"] = new JsonArray(new JsonObject { ["text"] = output }) },
                    ["finishReason"] = "STOP",
                }),
                ["usageMetadata"] = new JsonObject { ["promptTokenCount"] = input, ["candidatesTokenCount"] = produced, ["totalTokenCount"] = input + produced },
                ["modelVersion"] = model,
            },
            _ => new JsonObject
            {
                ["id"] = "chatcmpl-stub", ["object"] = "chat.completion", ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0, ["finish_reason"] = "stop",
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = output },
                }),
                // Real OpenAI sends no cost; OpenRouter does, and the client reads it only from OpenRouter.
                ["usage"] = new JsonObject
                {
                    ["prompt_tokens"] = input, ["completion_tokens"] = produced, ["total_tokens"] = input + produced,
                    ["cost"] = input * InputPrice + produced * OutputPrice,
                },
            },
        };
    }

    /// <summary>Each line with single spaces, no space before punctuation, a capital at the start of
    /// each sentence and a full stop where a line ends on a word.</summary>
    private static string Tidy(string text) => string.Join("\n", text.Replace("\r\n", "\n").Split('\n').Select(line =>
    {
        string s = Regex.Replace(line.Trim(), @"\s+", " ");
        s = Regex.Replace(s, @" ([,.;:!?])", "$1");
        s = Regex.Replace(s, @"(^|[.!?] )(\p{Ll})", m => m.Groups[1].Value + m.Groups[2].Value.ToUpperInvariant());
        return s.Length > 0 && char.IsLetterOrDigit(s[^1]) ? s + "." : s;
    }));

    private static int Words(string text) => Regex.Matches(text, @"\S+").Count;

    /// <summary>The error body each service sends, with the given status.</summary>
    private static JsonNode Error(Wire wire, int status, string anthropicType, string openAiCode, string googleStatus, string message) => wire switch
    {
        Wire.Anthropic => new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = anthropicType, ["message"] = message } },
        Wire.Gemini => new JsonObject { ["error"] = new JsonObject { ["code"] = status, ["message"] = message, ["status"] = googleStatus } },
        _ => new JsonObject { ["error"] = new JsonObject { ["message"] = message, ["type"] = "invalid_request_error", ["code"] = openAiCode } },
    };

    private static string Texts(JsonNode? parts) => string.Concat(parts?.AsArray().Select(p => Str(p?["text"])) ?? []);

    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;
}
