namespace Alnerio.RuleEngine.Abstractions;

/// <summary>
/// Data-access abstraction for rules with eager-loaded Conditions and Actions.
/// Used by RuleCache — never use this directly from handlers or services.
/// </summary>
public interface IRuleRepository
{
    Task<IReadOnlyList<CachedRule>> GetActiveRulesAsync(
        Guid tenantId, string eventType, CancellationToken ct);
}
