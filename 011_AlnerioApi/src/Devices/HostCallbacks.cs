using System.Collections.Concurrent;

namespace Alnerio.Api.Devices;

/// <summary>
/// The rendezvous between one <see cref="RemoteAgentDeviceHost"/> and the hub method that delivers its answer. The host sends a command tagged with
/// a fresh correlation id and waits here. When the answer arrives, the id is looked up and its TaskCompletionSource is completed.
/// The result and the call travel in opposite directions on the same connection, so the wait has to be expressed as matching ids rather
/// than as a method return.
/// </summary>
public sealed class HostCallbacks
{
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<object>> _pending = new();

    /// <summary>
    /// Waits for the answer carrying <paramref name="correlationId"/>. Past <paramref name="timeout"/> the caller gets
    /// <see cref="TimeoutException"/>; when <paramref name="ct"/> is cancelled it gets <see cref="OperationCanceledException"/>.
    /// </summary>
    public async Task<T> WaitAsync<T>(Guid correlationId, TimeSpan timeout, CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller's continuation off the thread
        // that calls Complete, so a hub method delivering an answer is not made to run the
        // caller's remaining work inline.
        TaskCompletionSource<object> source = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the caller sends the command, so an answer that arrives quickly still
        // finds its id. A reused id overwrites the earlier waiter.
        _pending[correlationId] = source;
        try
        {
            using CancellationTokenSource bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout shares one token with the caller's cancellation, so a single
            // registration covers both ways out.
            bounded.CancelAfter(timeout);
            using CancellationTokenRegistration _ = bounded.Token.Register(
                () => source.TrySetException(ct.IsCancellationRequested ? new OperationCanceledException(ct) : new TimeoutException()));

            object answer = await source.Task;
            if (answer is T typed)
            {
                return typed;
            }

            // The id matched but the type did not: the host answered the wrong question. A client bug or a stale connection, worth saying rather than letting the caller guess.
            throw new InvalidOperationException(
                $"The host answered {correlationId} with {answer.GetType().Name}, expected {typeof(T).Name}.");
        }
        finally
        {
            // Removed on every exit (answer, timeout, cancel or type mismatch), so a late Complete
            // for this id finds nothing and returns false.
            _pending.TryRemove(correlationId, out _);
        }
    }

    /// <summary>Delivers a host's answer. Returns false when nothing is waiting for that id — a duplicate, or an answer that arrived after the caller gave up.</summary>
    public bool Complete(Guid correlationId, object result) =>
        _pending.TryGetValue(correlationId, out TaskCompletionSource<object>? source) && source.TrySetResult(result);
}
