using System.Collections.Concurrent;
using Alnerio.Api.Hubs;
using Alnerio.Application.Devices.Services;
using Alnerio.Application.Printing.Dispatch;
using Alnerio.Devices.Abstractions;
using Alnerio.Devices.Abstractions.Remote;
using Microsoft.AspNetCore.SignalR;

namespace Alnerio.Api.Devices;

/// <summary>
/// One till's print host, reachable over its SignalR connection: the same <see cref="IDeviceHost"/> a local host is, so
/// callers cannot tell the two apart. Every method sends a command over the hub and awaits the host's answer, bounded by a
/// timeout, because a SignalR invocation that never answers would otherwise pin the caller forever.
/// </summary>
public sealed partial class RemoteAgentDeviceHost : ITenantBoundDeviceHost
{
    /// <summary>
    /// How long to wait for the host before giving up *on the wait* — not on the command, which the host may still complete (<see cref="IDeviceHost.ExecuteAsync"/>).
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    private readonly TimeSpan _timeout;
    private readonly HostCallbacks _callbacks;
    private readonly IHubContext<DeviceHub, IDeviceHubClient> _hub;
    private readonly CancellationTokenSource _closed = new();

    public RemoteAgentDeviceHost(
        string hostId,
        Guid tenantId,
        string connectionId,
        IHubContext<DeviceHub, IDeviceHubClient> hub,
        HostCallbacks callbacks,
        TimeSpan? timeout = null,
        RemoteLateVerdicts? lateVerdicts = null)
    {
        HostId = hostId;
        TenantId = tenantId;
        ConnectionId = connectionId;
        _hub = hub;
        _callbacks = callbacks;
        _lateVerdicts = lateVerdicts;
        _timeout = timeout ?? DefaultTimeout;
    }

    public string HostId { get; }

    public Guid TenantId { get; }

    public string ConnectionId { get; }

    public bool IsClosed => _closed.IsCancellationRequested;

    /// <summary>
    /// Which job each in-flight Execute carries, keyed by the hub correlation ID.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Guid?> _inFlight = new();

    /// <summary>
    /// Execute calls that TIMED OUT (the host did not answer within the wait) but whose job attempt may still
    /// be printing; the host's verdict lands late. Keyed by the hub correlation ID, value = (jobId, attemptToken,
    /// recordedAt). Verdicts here are RECORDED (for operator visibility) but never delivered as a Result.
    /// Entries older than RemoteLateVerdicts.Keep are evicted to avoid unbounded growth.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (Guid jobId, Guid attemptToken, DateTime recordedAt)> _timedOut = new();

    private readonly RemoteLateVerdicts? _lateVerdicts;

    /// <summary>Unregisters this host and marks it closed.</summary>
    public void Close(IDeviceHostRegistry registry)
    {
        registry.TryUnregister(this);
        _closed.Cancel();
    }

    /// <summary>
    /// Delivers the host's answer for <paramref name="correlationId"/>. A late Execute verdict for a call that already
    /// timed out is recorded instead of delivered. Returns false when the answer was neither delivered nor recorded.
    /// </summary>
    public bool Complete(Guid correlationId, object result)
    {
        // The id must be in flight for this host, so one host cannot complete a wait that belongs
        // to another host sharing the same HostCallbacks.
        if (_inFlight.ContainsKey(correlationId) && _callbacks.Complete(correlationId, result))
        {
            return true;
        }

        // Not in-flight: it may be a LATE verdict for an Execute that already timed out. Record it for
        // operator visibility; never deliver it as a Result.
        if (_lateVerdicts is not null
            && result is DeviceExecuteResult execResult
            && _timedOut.TryRemove(correlationId, out (Guid jobId, Guid attemptToken, DateTime recorded) entry))
        {
            // A failed verdict prefers the detail text and falls back to the error code; a success
            // records no message.
            _lateVerdicts.Record(entry.jobId, entry.attemptToken,
                execResult.Success, execResult.Success ? null : (execResult.ErrorDetail ?? execResult.ErrorCode));
            // TryRemove above means a duplicate late verdict for the same id is recorded only
            // once.
            return true; // handled (recorded) even though not delivered as an attempt Result
        }

        return false;
    }

    public async Task<IReadOnlyList<DiscoveredDevice>> EnumerateAsync(CancellationToken ct)
    {
        try
        {
            return await CallAsync<List<DiscoveredDevice>>(
                (client, id) => client.Enumerate(id), ct);
        }
        catch (HostDisconnectedException disconnected)
        {
            // Enumerate has no result type to carry a failure, so a disconnect surfaces as an
            // exception. A timeout passes through unchanged as TimeoutException.
            throw new InvalidOperationException(DisconnectedMessage(), disconnected);
        }
    }

    public async Task<DeviceTestResult> TestAsync(DeviceTestRequest req, CancellationToken ct)
    {
        try
        {
            return await CallAsync<DeviceTestResult>(
                (client, id) => client.Test(id, req), ct);
        }
        catch (TimeoutException)
        {
            // The elapsed time reported is the whole wait, e.g. 10000 ms with the default timeout.
            return new DeviceTestResult(false, (int)_timeout.TotalMilliseconds,
                "HOST_TIMEOUT", TimeoutMessage());
        }
        catch (HostDisconnectedException)
        {
            return new DeviceTestResult(false, 0, "HOST_DISCONNECTED", DisconnectedMessage());
        }
    }

    public async Task<DeviceExecuteResult> ExecuteAsync(DeviceCommand cmd, CancellationToken ct)
    {
        try
        {
            return await CallAsync<DeviceExecuteResult>(
                (client, id) => client.Execute(HostCommandMapper.FromCommand(id, cmd)), ct,
                Guid.TryParse(cmd.JobId, out Guid jobGuid) ? jobGuid : null, cmd.AttemptToken);
        }
        catch (TimeoutException)
        {
            // The job's "couldn't print" verdict; the attempt budget decides between retry and dead-letter.
            return new DeviceExecuteResult(false, (int)_timeout.TotalMilliseconds,
                "HOST_TIMEOUT", TimeoutMessage());
        }
        catch (HostDisconnectedException)
        {
            // A job in flight when the host dropped never got an answer; a retry will find a freshly registered host.
            return new DeviceExecuteResult(false, 0, "HOST_DISCONNECTED", DisconnectedMessage());
        }
    }

    /// <summary>
    /// Remember that correlationId timed out for this job/attempt so a later Complete() for the same
    /// correlationId can be recorded as a LATE verdict (operator visibility only — never delivered as
    /// a Result). Entries older than RemoteLateVerdicts.Keep are dropped on each new timeout.
    /// </summary>
    private void RememberTimedOut(Guid correlationId, Guid jobId, Guid attemptToken)
    {
        DateTime now = DateTime.UtcNow;
        // Evict by age (cheap, avoids unbounded growth; ConcurrentDictionary is unordered so
        // we lazily reap stale entries on each new timeout).
        foreach (KeyValuePair<Guid, (Guid jobId, Guid attemptToken, DateTime recordedAt)> kv in _timedOut)
        {
            // Age is measured from when the timeout was recorded, against RemoteLateVerdicts.Keep.
            if (now - kv.Value.recordedAt > RemoteLateVerdicts.Keep)
            {
                _ = _timedOut.TryRemove(kv.Key, out _);
            }
        }
        // Written after the sweep, so the new entry is never evicted by its own call.
        _timedOut[correlationId] = (jobId, attemptToken, now);
    }

    private string TimeoutMessage() => $"The till's print host did not answer within {_timeout.TotalSeconds:0.##} s.";

    private string DisconnectedMessage() => $"The till's print host '{HostId}' disconnected.";

    private sealed class HostDisconnectedException : Exception
    {
        public HostDisconnectedException(Exception inner)
            : base("The print host disconnected.", inner)
        {
        }
    }
}
