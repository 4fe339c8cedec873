/*
 * Loads the enabled rules for one tenant and event type and turns them into CachedRule snapshots.
 * Rules arrive ordered by SortOrder, each with its actions also ordered by SortOrder. Department
 * scopes come from a second query over the loaded rule ids and are grouped in memory into one set
 * per rule. Condition and parameter JSON is parsed into detached elements.
 */
using System.Text.Json;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Automation.Aggregates;
using Alnerio.RuleEngine.Abstractions;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Automation.Services;

/// <summary>
/// Repositorio de reglas activas desde el DbContext multitenant: carga las reglas habilitadas del
/// tenant para un tipo de evento, con sus acciones ordenadas y sus departamentos de alcance.
/// </summary>
public class RuleRepository : IRuleRepository
{
    private readonly ITenantDbContext _db;

    public RuleRepository(ITenantDbContext db)
        => _db = db;

    public async Task<IReadOnlyList<CachedRule>> GetActiveRulesAsync(
        Guid tenantId, string eventType, CancellationToken ct)
    {
        var rules = await _db.RuleDefinitions
            .AsNoTracking()
            .Include(r => r.Actions.OrderBy(a => a.SortOrder))
            .Where(r => r.TenantId == tenantId && r.EventType == eventType && r.IsEnabled)
            .OrderBy(r => r.SortOrder)
            .ToListAsync(ct);

        var ruleIds = rules.Select(r => r.Id).ToList();

        // Scopes en una consulta aparte, agrupada en memoria.
        var scopes = await _db.RuleDepartments
            .AsNoTracking()
            .Where(s => ruleIds.Contains(s.RuleId))
            .Select(s => new { s.RuleId, s.DepartmentId })
            .ToListAsync(ct);

        // A rule with no department rows gets no key here, so GetValueOrDefault below passes null
        // as its scope set.
        var scopesByRule = scopes
            .GroupBy(s => s.RuleId)
            .ToDictionary(g => g.Key, g => g.Select(s => s.DepartmentId).ToHashSet());

        return rules
            .Select(r => new CachedRule(
                r.Id,
                r.Name,
                r.EventType,
                r.SortOrder,
                ParseJson(r.ConditionsJson),
                r.Actions.Select(a => new CachedRuleAction(
                    a.ActionType,
                    ParseJson(a.ParametersJson),
                    a.ExecutionMode,
                    a.ContinueOnError,
                    a.Id)).ToList(),
                scopesByRule.GetValueOrDefault(r.Id)))
            .ToList();
    }

    private static JsonElement ParseJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            // Blank text and unparseable text both yield the same default (Undefined) element, so
            // callers cannot tell them apart.
            return default;
        }
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Clone is required because disposing the document frees the memory behind
            // RootElement; the clone outlives the using block.
            return doc.RootElement.Clone();
        }
        catch
        {
            return default;
        }
    }
}
