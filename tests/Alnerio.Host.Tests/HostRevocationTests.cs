/*
 * Checks that a TERMINAL_REVOKED answer from the server stops the host's connection loop for good.
 * A local HttpListener answers every request with 401 and that error code, and counts the
 * requests. The token client, device host, command runner and hub client are built over that
 * listener. After the hub starts, the test waits for Revoked, leaves time for retries, and checks
 * that only one request arrived. It then checks that the token client refuses on its own, without
 * another network call.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Alnerio.Printing.Transport;
using Microsoft.Extensions.Logging.Abstractions;
using PrintSpooler;

namespace Alnerio.Host.Tests;

public class HostRevocationTests
{
    [Fact]
    public async Task TERMINAL_REVOKED_stops_retrying_and_the_host_idles_as_revoked()
    {
        // FreePort supplies the port, so the listener prefix and the handshake URI use the same
        // one.
        var port = FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // The listener task increments this with Interlocked and the test thread reads it; the
        // count stays at 1 only if the hub never retries.
        var requests = 0;
        // This loop is not awaited; it keeps serving until the listener is disposed at the end of
        // the test.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                Interlocked.Increment(ref requests);
                context.Response.StatusCode = 401;
                context.Response.ContentType = "application/json";
                var body = Encoding.UTF8.GetBytes("""{"success":false,"errorCode":"TERMINAL_REVOKED"}""");
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        var handshake = new HostHandshake(new Uri($"http://127.0.0.1:{port}"), "revoked-token", "Till 1", Environment.ProcessId, "1.0.0");
        var tokens = new HostTokenClient(handshake, NullLogger<HostTokenClient>.Instance);
        var device = new LocalDeviceHost(
            new PrinterService(NullLogger<PrinterService>.Instance, Path.GetTempPath(),
                new FolderPrintQueue(new FolderPrintSpooler(Path.GetTempPath()))),
            NullLogger<LocalDeviceHost>.Instance);
        await using var runner = new HostCommandRunner(device, NullLogger<HostCommandRunner>.Instance);
        // With a single 50 ms retry delay, any retry that does happen lands well inside the 500 ms
        // wait below.
        using var hub = new HostHubClient(handshake, tokens, device, runner, NullLogger<HostHubClient>.Instance,
            new HostConnectionOptions { RetryDelays = [TimeSpan.FromMilliseconds(50)] });

        await hub.StartAsync(CancellationToken.None);
        // Polls at most 100 times at 50 ms each, about 5 seconds, and stops as soon as the state
        // is Revoked.
        for (var i = 0; i < 100 && hub.State != HostHubState.Revoked; i++) await Task.Delay(50);
        await Task.Delay(500); // room for retries that must not come

        Assert.Equal(HostHubState.Revoked, hub.State);
        Assert.Equal(1, requests);
        // The refusal comes from state the client already holds: the count checked next is still
        // 1, so this call sent nothing to the server.
        var refused = await Assert.ThrowsAsync<HostRevokedException>(() => tokens.GetAccessTokenAsync(CancellationToken.None));
        Assert.Equal("TERMINAL_REVOKED", refused.Reason);
        Assert.Equal(1, requests);
        await hub.StopAsync(CancellationToken.None);
    }

    /// <summary>
    /// Binding port 0 lets the OS choose a free loopback port; it is read back and released for the
    /// test's listener.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
