using Alnerio.Domain.Common;

namespace Alnerio.RuleEngine.Abstractions;

/// <summary>
/// Host-provided re-entrant evaluator. The engine can create it lazily when
/// the message scope needs it; the host resolves the current scoped context.
/// </summary>
public interface IRuleEngine
{
    Task EvaluateAsync(IRuleEvent ruleEvent, CancellationToken ct = default);
}

/// <summary>
/// Optional initialization for the queue path's evaluator scope.
/// Hosts with their own scoped context service populate it here.
/// </summary>
public interface IRuleEventScopeInitializer
{
    /// <summary>
    /// Runs in the fresh scope before the evaluator is resolved from it.
    /// </summary>
    Task InitializeAsync(IServiceProvider scopedServices, IRuleEvent ruleEvent, CancellationToken ct);
}
