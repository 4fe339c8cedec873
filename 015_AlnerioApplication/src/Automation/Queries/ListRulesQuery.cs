using Alnerio.Application.Automation.DTOs;
using Alnerio.Application.Automation.Services;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Automation.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Automation.Queries;

/// <summary>
/// Lists the tenant's configured automation rules with their ordered action lists, ordered by
/// <c>SortOrder</c>. Requires the settings:manage permission; returns
/// every rule (enabled and disabled) for the Settings → Automations management page.
/// </summary>
public record ListRulesQuery : IRequest<List<RuleDto>>, IRequirePermission
{
    /// <inheritdoc />
    string IRequirePermission.RequiredPermission => "settings:manage";
}

/// <summary>
/// Maps each <see cref="RuleDefinition"/> to the read DTO, with the event type, conditions,
/// and ordered actions. Batch-loads all per-rule scopes
/// via <see cref="RuleDepartmentScope"/>; rules without a scope are
/// treated as global ("all departments"). Detached query.
/// </summary>
public class ListRulesQueryHandler : IRequestHandler<ListRulesQuery, List<RuleDto>>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly RuleActionFitCheck _fit;

    public ListRulesQueryHandler(
        ITenantDbContext db, ICurrentTenantService tenant, RuleActionFitCheck fit)
    {
        _db = db;
        _tenant = tenant;
        _fit = fit;
    }

    public async Task<List<RuleDto>> Handle(ListRulesQuery request, CancellationToken ct)
    {
        // Results are capped at the first 1000 rules by SortOrder; rules beyond that are not
        // listed.
        var rules = await _db.RuleDefinitions
            .AsNoTracking()
            .OrderBy(r => r.SortOrder)
            .Include(r => r.Actions.OrderBy(a => a.SortOrder))
            .Take(1000)
            .ToListAsync(ct);

        // Batch the per-rule scopes (present→Departments, absent→empty = global) so listing the
        // settings page isn't N+1 — explicit secondary query, no navigations.
        var scopes = await RuleDepartmentScope.LoadManyAsync(
            _db, _tenant.TenantId, rules.Select(r => r.Id).ToList(), ct);

        // Scopes are looked up from the batched dictionary per rule, keeping this mapping free of
        // further queries.
        return rules.Select(r =>
        {
            var actions = r.Actions
                .Select(a => new RuleActionDto(
                    a.Id, a.ActionType, a.ParametersJson, a.SortOrder, a.ExecutionMode, a.ContinueOnError))
                .ToList();
            // A rule with no loaded scope gets an empty department list, which stands for all
            // departments.
            var departments = scopes.GetValueOrDefault(r.Id) ?? new List<RuleDepartmentDto>();
            // Classify the flow node the settings page renders for this rule. See SystemRuleCatalog.
            var wireKind = SystemRuleCatalog.WireKindOf(r.IsSystem, r.BootstrapKey);
            // Misfits are actions whose type doesn't fit the rule's event; an empty result becomes
            // null so the DTO only carries a list when there is something to show.
            var misfits = _fit.MisfitActions(r.EventType, r.Actions.Select(a => a.ActionType));
            return new RuleDto(
                r.Id, r.Name, r.EventType, r.ConditionsJson, r.SortOrder, r.IsEnabled, r.IsSystem,
                r.CreatedAt, r.ModifiedAt, actions, departments, r.BootstrapKey, wireKind,
                misfits is { Count: > 0 } ? misfits : null);
        }).ToList();
    }
}
