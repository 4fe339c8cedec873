// Stand-in for the maker's update feed (replaces the release server that Update:ManifestUrl names).
// It serves the files of one folder over HTTP on 127.0.0.1: whoever publishes a release puts the
// signed manifest (e.g. manifest.json) and the release zip in that folder; a missing file is a 404.
// Usage: UpdateFeed <folder> [port]   (port 0 or none picks a free one; the URL is printed)
using System.Net;
using System.Net.Sockets;

namespace UpdateFeed;

public sealed class FolderFeed : IDisposable
{
    private readonly HttpListener _listener = new();

    public FolderFeed(string folder, int port = 0)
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

    /// <summary>The folder whose files are served.</summary>
    public string Folder { get; }

    /// <summary>The feed's base address, ending in '/'.</summary>
    public string Url { get; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }

            try
            {
                // Only plain file names of the folder: the query (cache stamps) and any directory part are ignored.
                var path = Path.Combine(Folder, Path.GetFileName(context.Request.Url!.AbsolutePath));
                if (File.Exists(path))
                {
                    var body = await File.ReadAllBytesAsync(path);
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                context.Response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException or IOException)
            {
                context.Response.Abort();
            }
        }
    }

    public void Dispose() => _listener.Close();

    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("Usage: UpdateFeed <folder> [port]");
            return 2;
        }

        using var feed = new FolderFeed(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
        Console.WriteLine($"Serving {feed.Folder} at {feed.Url} (Ctrl+C to stop)");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }
}
