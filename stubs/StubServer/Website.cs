// STAND-IN: not part of the program. The LayoutFix website's routes; see the summary below.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace StubServer;

/// <summary>
/// STAND-IN for the LayoutFix website's routes under /api/: the account routes refuse every request,
/// the update feed offers the file given with --update-file as version --update-version, and install
/// statistics and mistake reports are printed.
/// </summary>
public static class Website
{
    // The hash is taken the first time the manifest is asked for and then kept, as a real feed's
    // manifest is fixed when it is published; a file changed afterwards is served with a wrong hash.
    private static readonly ConcurrentDictionary<string, string> Hashes = new();

    /// <summary>Answers the website's routes; false for any other path.</summary>
    public static bool Handle(HttpListenerContext context, IReadOnlyDictionary<string, string> options)
    {
        var path = context.Request.Url!.LocalPath;
        if (!path.StartsWith("/api/")) return false;
        var response = context.Response;
        options.TryGetValue("update-file", out var file);
        switch (path)
        {
            // A licence server stand-in always refuses, so every try stays unlicensed.
            case "/api/account/register" or "/api/account/signin" or "/api/account/forgot":
                Json(response, 403, new { error = "Accounts aren't available on this test server." });
                break;
            case "/api/account/status" or "/api/account/signout":
                Json(response, 401, new { error = "You're not signed in." });
                break;
            case "/api/update/manifest" when file is not null:
                var hash = Hashes.GetOrAdd(Path.GetFullPath(file), f => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f))));
                var site = context.Request.Url.GetLeftPart(UriPartial.Authority);
                Json(response, 200, new
                {
                    version = options.GetValueOrDefault("update-version", "0.0.0"),
                    url = $"{site}/api/update/{Uri.EscapeDataString(Path.GetFileName(file))}",
                    sha256 = hash,
                });
                break;
            case "/api/stats" or "/api/report":
                using (var reader = new StreamReader(context.Request.InputStream))
                    Console.WriteLine($"stub: {path} {reader.ReadToEnd()}");
                response.StatusCode = 200;
                break;
            default:
                if (file is null || path != "/api/update/" + Path.GetFileName(file)) return false;
                response.ContentType = "application/octet-stream";
                response.OutputStream.Write(File.ReadAllBytes(file));
                break;
        }
        return true;
    }

    private static void Json(HttpListenerResponse response, int status, object body)
    {
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(body));
    }
}
