/*
 * Keeps one SignalR connection to the server's device hub alive as a background service,
 * reconnecting after each session with a backoff taken from HostConnectionOptions. Each session
 * builds a fresh connection, registers the command handlers, starts it, sends Hello with the
 * discovered devices, and then waits until the connection closes or the server sends Revoked. The
 * session's outcome decides whether the token client is invalidated or revoked and how long to
 * wait before the next attempt. Execute, Test and Enumerate each reply through a matching *Result
 * call that carries the request's correlation id.
 */
using System.Net.Http;
using Alnerio.Devices.Abstractions.Remote;
using Alnerio.Devices.Abstractions;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Alnerio.Host;

/// <summary>
/// The host's one SignalR connection to the server's device hub. It sends its discovery as
/// `Hello`, and then waits for commands.
/// </summary>
public sealed class HostHubClient : BackgroundService
{
    private readonly HostConnectionOptions _options;
    private readonly HostHandshake _handshake;
    private readonly HostTokenClient _tokens;
    private readonly LocalDeviceHost _device;
    private readonly HostCommandRunner _runner;
    private readonly ILogger<HostHubClient> _log;

    /// <summary>
    /// Volatile so that State, read from other threads, sees the latest value. It is written by the
    /// loop, by the session and by IdleAsync.
    /// </summary>
    private volatile HostHubState _state = HostHubState.Starting;
    /// <summary>
    /// Incremented with Interlocked only after the server completed the Hello call, so every
    /// reconnect that gets that far adds one.
    /// </summary>
    private int _helloCount;

    /// <summary>
    /// The largest message the hub will open on this connection.
    /// </summary>
    public const long MaxMessageBufferBytes = 4L * 1024 * 1024;

    public HostHubClient(
        HostHandshake handshake,
        HostTokenClient tokens,
        LocalDeviceHost device,
        HostCommandRunner runner,
        ILogger<HostHubClient> logger,
        HostConnectionOptions? options = null)
    {
        _handshake = handshake;
        _tokens = tokens;
        _device = device;
        _runner = runner;
        _log = logger;
        _options = options ?? new HostConnectionOptions();
    }

    /// <summary>Where the hub connection stands right now.</summary>
    public HostHubState State => _state;

    /// <summary>How many times this host has sent its Hello.</summary>
    public int HelloCount => Volatile.Read(ref _helloCount);

    /// <summary>
    /// The transport options the hub connection uses, kept public so a test can assert the bound.
    /// </summary>
    public static void ConfigureTransport(HttpConnectionOptions http)
    {
        // Both the application and transport buffers are bound to 4 MiB (4,194,304 bytes).
        http.ApplicationMaxBufferSize = MaxMessageBufferBytes;
        http.TransportMaxBufferSize = MaxMessageBufferBytes;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Counts consecutive sessions that did not count as stable; it selects the retry delay.
        var failures = 0;

        while (!ct.IsCancellationRequested)
        {
            // Checked at the start of every pass, so a revocation recorded during the previous
            // session parks the host instead of reconnecting.
            if (_tokens.IsRevoked)
            {
                await IdleAsync(ct);
                return;
            }

            _state = HostHubState.Connecting;
            var started = DateTime.UtcNow;

            SessionOutcome outcome;
            try
            {
                outcome = await RunSessionAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only a cancellation caused by ct means shutdown. Any other
                // OperationCanceledException falls through to the general handler as Refused.
                break;
            }
            catch (HostRevokedException)
            {
                outcome = SessionOutcome.Revoked;
            }
            catch (Exception failed)
            {
                // Any other failure, such as StartAsync or the Hello call throwing, counts as
                // Refused.
                _log.LogWarning("Device hub connection failed: {Reason}", failed.Message);
                outcome = SessionOutcome.Refused;
            }

            if (outcome == SessionOutcome.Revoked)
            {
                // Records the revocation in the token client, so the IsRevoked check at the top of
                // the loop parks the host.
                _tokens.Revoke("TERMINAL_REVOKED");
                continue; // loops back to IdleAsync
            }

            if (outcome == SessionOutcome.Refused) _tokens.Invalidate();

            // With StableAfter of 30 s, a session that ended after 45 s resets failures to 0,
            // giving a 2 s delay. Three quick refusals in a row give failures 3, index 2, and a 10
            // s delay.
            failures = outcome == SessionOutcome.Ended && DateTime.UtcNow - started >= _options.StableAfter
                ? 0 // a long-lived session: the next drop is news again, not the backoff's exhaustion
                : failures + 1;

            // The index is clamped to the list: failures 1 picks the first entry, and failures 9
            // with five entries still picks 60 s. An empty list falls back to 5 s.
            var delay = _options.RetryDelays.Count == 0
                ? TimeSpan.FromSeconds(5)
                : _options.RetryDelays[Math.Min(Math.Max(failures - 1, 0), _options.RetryDelays.Count - 1)];

            _state = HostHubState.Waiting;
            _log.LogInformation("Reconnecting to the device hub in {Delay:N0} s", delay.TotalSeconds);

            try
            {
                await Task.Delay(delay, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>Parked once revoked.</summary>
    private async Task IdleAsync(CancellationToken ct)
    {
        // The exception from the infinite delay is swallowed so that ExecuteAsync returns normally
        // on shutdown.
        _state = HostHubState.Revoked;
        _log.LogWarning("This terminal was revoked on the server; the print host is idle until the terminal app closes or is paired again");
        try { await Task.Delay(Timeout.Infinite, ct); } catch (OperationCanceledException) { }
    }

    private async Task<SessionOutcome> RunSessionAsync(CancellationToken ct)
    {
        // A fresh flag object is used for each session. Revoked is volatile because a hub handler
        // sets it and this method reads it after an await.
        var flags = new SessionFlags();

        await using var connection = BuildConnection(ct);
        // Continuations run asynchronously, so the loop does not resume inline on the SignalR
        // thread that completes the task. TrySetResult lets Closed and Revoked both complete it
        // safely, with the first one winning.
        var closed = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);

        connection.Closed += error =>
        {
            closed.TrySetResult(error);
            return Task.CompletedTask;
        };

        // The flag is set before the task completes, so the return statement sees the revocation.
        RegisterHandlers(connection, ct, onRevoked: () =>
        {
            flags.Revoked = true;
            _tokens.Revoke("TERMINAL_REVOKED");
            closed.TrySetResult(null);
        });

        _state = HostHubState.Connecting;
        await connection.StartAsync(ct);

        _state = HostHubState.Connected;

        if (!string.IsNullOrEmpty(connection.ConnectionId))
            _log.LogInformation("Connected to the device hub (connection {ConnectionId})", connection.ConnectionId);
        else
            _log.LogInformation("Connected to the device hub");

        await SayHelloAsync(connection, ct);

        // WaitAsync(ct) throws on shutdown, which ExecuteAsync turns into a break.
        var ended = await closed.Task.WaitAsync(ct);
        if (ended != null) _log.LogWarning("Device hub connection dropped: {Reason}", ended.Message);

        return flags.Revoked ? SessionOutcome.Revoked : SessionOutcome.Ended;
    }

    private HubConnection BuildConnection(CancellationToken ct)
    {
        var builder = new HubConnectionBuilder()
            .WithUrl(
                new Uri(_handshake.ServerUrl, "/hubs/device-bidi"),
                http =>
                {
                    ConfigureTransport(http);
                    http.AccessTokenProvider = () => _tokens.GetAccessTokenAsync(ct);

                    if (_options.HttpMessageHandlerFactory != null)
                        http.HttpMessageHandlerFactory = _ => _options.HttpMessageHandlerFactory();

                    // The transports are only overridden when the option is set; otherwise the
                    // client's defaults apply.
                    if (_options.Transports is { } transports) http.Transports = transports;
                });

        return builder.Build();
    }

    private void RegisterHandlers(HubConnection connection, CancellationToken ct, Action onRevoked)
    {
        // Each handler starts AnswerAsync without awaiting it and returns at once, so a slow print
        // job does not hold up the messages that follow.
        connection.On<HostCommand>("Execute", command =>
        {
            _ = AnswerAsync(
                connection,
                "ExecuteResult",
                command.CorrelationId,
                async () =>
                {
                    DeviceCommand local;
                    try
                    {
                        local = HostCommandMapper.ToCommand(command);
                    }
                    catch (NotSupportedException unsupported)
                    {
                        // An unmappable command still gets a reply, as a failed result with the
                        // code UNSUPPORTED_COMMAND.
                        return new DeviceExecuteResult(false, 0, "UNSUPPORTED_COMMAND", unsupported.Message);
                    }

                    return await _runner.ExecuteAsync(local, ct);
                },
                ct);

            return Task.CompletedTask;
        });

        connection.On<Guid, DeviceTestRequest>("Test", (correlationId, request) =>
        {
            _ = AnswerAsync(connection, "TestResult", correlationId, () => _runner.TestAsync(request, ct), ct);
            return Task.CompletedTask;
        });

        connection.On<Guid>("Enumerate", correlationId =>
        {
            _ = AnswerAsync(
                connection,
                "EnumerateResult",
                correlationId,
                async () => (await _device.EnumerateAsync(ct)).ToList(),
                ct);

            return Task.CompletedTask;
        });

        connection.On("Revoked", () =>
        {
            _log.LogWarning("The server says this terminal was revoked");
            onRevoked();
        });
    }

    /// <summary>
    /// Runs the work and sends its result under the given method name and correlation id. Failures
    /// are only logged and never reach the handler. A cancellation caused by ct is dropped
    /// silently, while any other cancellation is logged.
    /// </summary>
    private async Task AnswerAsync<T>(HubConnection connection, string method, Guid correlationId, Func<Task<T>> work, CancellationToken ct)
    {
        try
        {
            var result = await work();
            await connection.SendAsync(method, correlationId, result, ct);
        }
        catch (Exception sendError) when (sendError is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.LogWarning("Could not answer {Method} {CorrelationId}: {Reason}", method, correlationId, sendError.Message);
        }
        catch (OperationCanceledException)
        {
            // shutting down
        }
    }

    private async Task SayHelloAsync(HubConnection connection, CancellationToken ct)
    {
        // The upload is capped (HostDiscoveryBudget.MaxBytes) so the hub never refuses the Hello.
        var discovered = HostDiscoveryBudget.Fit(await _device.EnumerateAsync(ct), out var dropped);
        if (dropped > 0)
            _log.LogWarning("{Dropped} discovered device(s) left out of Hello to stay within {MaxBytes} bytes", dropped, HostDiscoveryBudget.MaxBytes);
        var hello = new HostHello(Environment.MachineName, Platform(), _handshake.ShellVersion, discovered);
        // InvokeAsync waits for the server's completion, so a rejected Hello throws and the
        // session counts as Refused.
        await connection.InvokeAsync("Hello", hello, ct);
        Interlocked.Increment(ref _helloCount);
        _log.LogInformation("Hello sent: {Count} device(s) discovered", discovered.Count);
    }

    private static string Platform()
    {
        if (OperatingSystem.IsWindows()) return "Windows";
        if (OperatingSystem.IsMacOS()) return "macOS";
        if (OperatingSystem.IsLinux()) return "Linux";
        return "Other";
    }

    private sealed class SessionFlags
    {
        public volatile bool Revoked;
    }

    /// <summary>
    /// Refused means the session threw, Ended means the connection closed, and Revoked means the
    /// server sent Revoked.
    /// </summary>
    private enum SessionOutcome { Refused, Ended, Revoked }
}
