using Alnerio.Api.Hubs;

namespace Alnerio.Api.Devices;

public sealed partial class RemoteAgentDeviceHost
{
    /// <summary>
    /// Sends one command to the host under a fresh correlation id and waits for its answer. A timeout surfaces as
    /// <see cref="TimeoutException"/> (an Execute that timed out is remembered so its late verdict can be recorded);
    /// a host closed while waiting, or a send that fails, surfaces as <see cref="HostDisconnectedException"/>.
    /// </summary>
    private async Task<T> CallAsync<T>(
        Func<IDeviceHubClient, Guid, Task> send,
        CancellationToken ct,
        Guid? jobId = null,
        Guid? attemptToken = null)
    {
        Guid correlationId = Guid.NewGuid();
        _inFlight[correlationId] = jobId;
        using CancellationTokenSource waitToken = CancellationTokenSource.CreateLinkedTokenSource(ct, _closed.Token);
        try
        {
            // The wait is registered before the command goes out, so a quick answer finds its id.
            Task<T> answer = _callbacks.WaitAsync<T>(correlationId, _timeout, waitToken.Token);
            try
            {
                await send(_hub.Clients.Client(ConnectionId), correlationId);
            }
            catch (Exception sendFailure) when (sendFailure is not OperationCanceledException)
            {
                waitToken.Cancel();
                try
                {
                    await answer;
                }
                catch (OperationCanceledException)
                {
                }

                throw new HostDisconnectedException(sendFailure);
            }

            return await answer;
        }
        catch (OperationCanceledException cancelled) when (_closed.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new HostDisconnectedException(cancelled);
        }
        catch (TimeoutException) when (jobId is not null && attemptToken is not null)
        {
            RememberTimedOut(correlationId, jobId.Value, attemptToken.Value);
            throw;
        }
        finally
        {
            _inFlight.TryRemove(correlationId, out _);
        }
    }
}
