// Stand-in for the maker's usage collector (replaces the remote server that Telemetry:Endpoint names).
// It listens on 127.0.0.1 and keeps what it receives: every POST to /events or /feedback (a JSON array
// of payloads) is answered 200 and each payload is kept, in memory and as one line of
// <folder>/events.jsonl or <folder>/feedback.jsonl. Any other request is a 404.
// Usage: UsageCollector <folder> [port]   (port 0 or none picks a free one; the URL is printed)
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace UsageCollector;

public sealed class Collector : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly object _write = new();

    public Collector(string folder, int port = 0)
    {
        Folder = Directory.CreateDirectory(folder).FullName;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Where the received payloads are kept.</summary>
    public string Folder { get; }

    /// <summary>The collector's base address, ending in '/'.</summary>
    public string Url { get; }

    /// <summary>The event payloads received so far, in arrival order.</summary>
    public ConcurrentQueue<JsonElement> Events { get; } = new();

    /// <summary>The feedback payloads received so far, in arrival order.</summary>
    public ConcurrentQueue<JsonElement> Feedback { get; } = new();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }

            try
            {
                var kind = context.Request.Url!.AbsolutePath.Trim('/');
                var store = kind switch { "events" => Events, "feedback" => Feedback, _ => null };
                if (context.Request.HttpMethod != "POST" || store is null)
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    using var body = await JsonDocument.ParseAsync(context.Request.InputStream);
                    var payloads = body.RootElement.EnumerateArray().Select(p => p.Clone()).ToList();
                    lock (_write)
                        File.AppendAllLines(Path.Combine(Folder, kind + ".jsonl"), payloads.Select(p => p.GetRawText()));
                    foreach (var payload in payloads)
                        store.Enqueue(payload);
                }
            }
            catch (JsonException)
            {
                context.Response.StatusCode = 400;
            }

            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    public static void Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("Usage: UsageCollector <folder> [port]");
            Environment.Exit(2);
        }

        using var collector = new Collector(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
        Console.WriteLine($"Collecting at {collector.Url} into {collector.Folder}");
        Thread.Sleep(Timeout.Infinite);
    }
}
