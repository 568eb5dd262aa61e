// STAND-IN: not part of the program. One small HTTP server on 127.0.0.1 that stands in for the
// servers LayoutFix talks to and that can't be reached here: the AI services (Ai.cs) and the
// LayoutFix website's account, update, statistics and report routes (Website.cs).
//
//   dotnet run --project stubs/StubServer -- --port 8787 [--key KEY] [--models a,b]
//       [--update-file PATH --update-version 1.2.3]
//
// Options are "--name value" pairs; each route file reads the ones it needs.
using System.Net;

namespace StubServer;

public sealed class StubHost : IDisposable
{
    private readonly HttpListener listener = new();
    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";
    public IReadOnlyDictionary<string, string> Options { get; }

    private StubHost(int port, IReadOnlyDictionary<string, string> options)
    {
        Port = port;
        Options = options;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(Loop);
    }

    /// <summary>Starts the server; port 0 (or none given) takes a free loopback port.</summary>
    public static StubHost Start(params string[] args)
    {
        var options = new Dictionary<string, string>();
        for (int i = 0; i + 1 < args.Length; i += 2)
            if (args[i].StartsWith("--")) options[args[i][2..]] = args[i + 1];
        int port = options.TryGetValue("port", out var p) ? int.Parse(p) : 0;
        if (port != 0) return new StubHost(port, options);
        // HttpListener can't bind port 0, so a free port is found first with a plain socket.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return new StubHost(port, options);
    }

    private async Task Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch { return; }
            _ = Task.Run(() => Serve(context));
        }
    }

    private void Serve(HttpListenerContext context)
    {
        try
        {
            if (!Ai.Handle(context, Options) && !Website.Handle(context, Options))
            {
                context.Response.StatusCode = 404;
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"stub: {context.Request.Url?.AbsolutePath}: {e.Message}");
            try { context.Response.StatusCode = 500; } catch { }
        }
        finally { try { context.Response.Close(); } catch { } }
    }

    public void Dispose() { try { listener.Stop(); listener.Close(); } catch { } }

    public static void Main(string[] args)
    {
        using var host = Start(args);
        Console.WriteLine($"stub server listening on {host.BaseUrl}");
        Thread.Sleep(Timeout.Infinite);
    }
}
