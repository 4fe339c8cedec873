using Alnerio.Domain.Common;

namespace Alnerio.RuleEngine.Engine;

/// <summary>
/// Enqueues rule action executions — typically fire-and-forget actions
/// from the event pipeline — for execution outside the HTTP request lifecycle.
/// The host provides the background processor that consumes the queue
/// and invokes the action.
/// </summary>
public interface IBackgroundActionQueue
{
    /// <summary>
    /// Enqueues a background work item with access to a scoped service provider.
    /// The work item receives an IServiceProvider from the host's service scope.
    /// </summary>
    void Enqueue(Func<IServiceProvider, CancellationToken, Task> workItem);
}
