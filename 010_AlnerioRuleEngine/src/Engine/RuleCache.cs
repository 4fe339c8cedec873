/*
 * Caches active rules per tenant and event type in a two-level concurrent dictionary and loads
 * them from IRuleRepository on a miss. Entries stay until Invalidate drops a tenant's whole inner
 * dictionary, after which any event type for that tenant reloads.
 */
using System.Collections.Concurrent;
using Alnerio.RuleEngine.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Alnerio.RuleEngine.Engine;

public class RuleCache(
    IServiceScopeFactory scopeFactory,
    ILogger<RuleCache> logger) : IRuleCache
{
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, IReadOnlyList<CachedRule>>> _cache = new();

    public async Task<IReadOnlyList<CachedRule>> GetRulesAsync(Guid tenantId, string eventType, CancellationToken ct)
    {
        var tenantCache = _cache.GetOrAdd(tenantId, _ => new ConcurrentDictionary<string, IReadOnlyList<CachedRule>>());

        if (tenantCache.TryGetValue(eventType, out var cached))
            return cached;

        // Loaded in a fresh scope so the repository's scoped dependencies
        // are disposed as soon as the load finishes.
        var rules = await LoadRulesFromDbAsync(tenantId, eventType, ct);
        // If two callers miss the same key at once, both load; TryAdd keeps the first stored list,
        // and the other caller returns its own.
        tenantCache.TryAdd(eventType, rules);

        logger.LogDebug("Cached {Count} rules for tenant {TenantId}, event {EventType}",
            rules.Count, tenantId, eventType);

        return rules;
    }

    public void Invalidate(Guid tenantId)
    {
        // Reports how many event types were cached, e.g. 3 after lookups for three distinct event
        // types, or 0 if the tenant had none.
        var removed = _cache.TryRemove(tenantId, out var tenantCache) ? tenantCache.Count : 0;
        logger.LogInformation("Rule cache invalidated for tenant {TenantId}, removed {Count} entries", tenantId, removed);
    }

    private async Task<IReadOnlyList<CachedRule>> LoadRulesFromDbAsync(Guid tenantId, string eventType, CancellationToken ct)
    {
        using var scope = scopeFactory.CreateScope();
        var ruleRepo = scope.ServiceProvider.GetRequiredService<IRuleRepository>();
        return await ruleRepo.GetActiveRulesAsync(tenantId, eventType, ct);
    }
}
