using System.Threading;
using System.Threading.Tasks;

namespace Alnerio.RuleEngine.Abstractions;

/// <summary>
/// Handles a specific action type (email, webhook, etc.).
/// </summary>
public interface IRuleActionHandler
{
    /// <summary>
    /// Slug that selects this handler for a cached action; compared against
    /// CachedRuleAction.ActionType and the replay Rerun/NeedsReview lists.
    /// </summary>
    string ActionType { get; }
    /// <summary>
    /// Declared statically per handler, separate from the string ExecutionMode each cached action
    /// carries.
    /// </summary>
    ActionExecutionMode ExecutionMode { get; }

    // True if this handler must complete before the host returns its response.
    bool RequiresSynchronousExecution => false;

    /// <summary>
    /// Call Skip on the context for an expected no-op rather than throwing.
    /// </summary>
    Task ExecuteAsync(RuleActionContext context, CancellationToken ct);

    /// <summary>
    /// How this action is treated when an already-recorded event is replayed.
    /// Defaults to <see cref="RuleActionReplay.NeedsReview"/> — the safe default,
    /// so an unknown handler never silently becomes re-dispatchable. Override to
    /// <see cref="RuleActionReplay.Rerun"/> only for an idempotent,
    /// side-effect-free handler; leave the default for anything else (outbound
    /// notifications, writes, commands, external calls).
    /// </summary>
    public RuleActionReplay Replay => RuleActionReplay.NeedsReview;
}
