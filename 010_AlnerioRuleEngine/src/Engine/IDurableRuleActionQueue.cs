using Alnerio.Domain.Common;

namespace Alnerio.RuleEngine.Engine;

/// <summary>
/// Durable queue contract for rule actions that must be durably paired with
/// their source event.
/// </summary>
public interface IDurableRuleActionQueue
{
    /// <summary>
    /// Enqueues actions to be processed outside the caller's transaction.
    ///
    /// The <paramref name="depth"/> parameter records the rule-cascade depth
    /// at the time of enqueueing, so the background worker can detect and
    /// short-circuit cascades that exceed the configured limit.
    /// </summary>
    Task EnqueueAsync(
        IRuleEvent source,
        IReadOnlyList<QueuedRuleAction> actions,
        int depth,
        IReadOnlyList<Guid> activeRules,
        CancellationToken ct);
}
