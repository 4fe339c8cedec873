/*
 * Enables or disables one rule through the entity's own Enable and Disable methods on a tracked
 * instance. The handler then saves, invalidates the tenant's rule cache and returns the rule as a
 * DTO with its department scope loaded.
 */
using Alnerio.Application.Automation.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Automation.Aggregates;
using Alnerio.Domain.Common;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Automation.Commands;

public record ToggleRuleCommand(Guid RuleId, bool IsEnabled) : IRequest<RuleDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}

public class ToggleRuleCommandHandler : IRequestHandler<ToggleRuleCommand, RuleDto>
{
    private readonly ITenantDbContext _db;
    private readonly RuleEngine.Abstractions.IRuleCache _ruleCache;
    private readonly ICurrentTenantService _tenant;

    public ToggleRuleCommandHandler(ITenantDbContext db, RuleEngine.Abstractions.IRuleCache ruleCache, ICurrentTenantService tenant)
    {
        _db = db;
        _ruleCache = ruleCache;
        _tenant = tenant;
    }

    public async Task<RuleDto> Handle(ToggleRuleCommand request, CancellationToken ct)
    {
        // The filtered Include orders actions by SortOrder as they load, so the DTO below keeps
        // that order without sorting again.
        var rule = await _db.RuleDefinitions
            .Include(r => r.Actions.OrderBy(a => a.SortOrder))
            .FirstOrDefaultAsync(r => r.Id == request.RuleId, ct)
            ?? throw new DomainException("RULE_NOT_FOUND", $"Rule {request.RuleId} not found.");

        // The requested flag is applied whatever the current state, so asking for the state the
        // rule already has still goes through Enable or Disable.
        if (request.IsEnabled)
            rule.Enable();
        else
            rule.Disable();

        await _db.SaveChangesAsync(ct);
        // Invalidated after the save, so a failed save leaves the cache as it was.
        _ruleCache.Invalidate(_tenant.TenantId);

        // The department list is passed empty and filled by the with-expression after the scope is
        // loaded.
        var result = new RuleDto(
            rule.Id,
            rule.Name,
            rule.EventType,
            rule.ConditionsJson,
            rule.SortOrder,
            rule.IsEnabled,
            rule.IsSystem,
            rule.CreatedAt,
            rule.ModifiedAt,
            rule.Actions.Select(a => new RuleActionDto(a.Id, a.ActionType, a.ParametersJson, a.SortOrder, a.ExecutionMode, a.ContinueOnError)).ToList(), []);

        var departments = await Services.RuleDepartmentScope.LoadAsync(_db, _tenant.TenantId, rule.Id, ct);
        return result with
        {
            BootstrapKey = rule.BootstrapKey,
            SystemKind = SystemRuleCatalog.WireKindOf(rule.IsSystem, rule.BootstrapKey),
            Departments = departments
        };
    }
}
