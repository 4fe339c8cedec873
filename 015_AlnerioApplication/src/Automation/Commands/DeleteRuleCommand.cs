/*
 * Deletes one rule and its actions for the current tenant, refusing an unknown id or a system
 * rule, then invalidates that tenant's rule cache.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Microsoft.EntityFrameworkCore;
using Alnerio.Mediation;
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Commands;

public record DeleteRuleCommand(Guid RuleId) : IRequest, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}

public class DeleteRuleCommandHandler : IRequestHandler<DeleteRuleCommand>
{
    private readonly ITenantDbContext _db;
    private readonly IRuleCache _ruleCache;
    private readonly ICurrentTenantService _tenant;

    public DeleteRuleCommandHandler(
        ITenantDbContext db,
        IRuleCache ruleCache,
        ICurrentTenantService tenant)
    {
        _db = db;
        _ruleCache = ruleCache;
        _tenant = tenant;
    }

    public async Task Handle(DeleteRuleCommand request, CancellationToken ct)
    {
        // Actions are loaded with the rule so RemoveRange below has them to delete in the same
        // save.
        var rule = await _db.RuleDefinitions
            .Include(r => r.Actions)
            .FirstOrDefaultAsync(r => r.Id == request.RuleId, ct)
            ?? throw new DomainException("RULE_NOT_FOUND", $"Rule {request.RuleId} not found.");

        // Checked after the lookup, so a missing id reports RULE_NOT_FOUND rather than
        // SYSTEM_RULE.
        if (rule.IsSystem)
            throw new DomainException("SYSTEM_RULE", "System rules cannot be deleted.");

        _db.RuleActions.RemoveRange(rule.Actions);
        _db.RuleDefinitions.Remove(rule);
        await _db.SaveChangesAsync(ct);
        // Invalidated only after the delete is saved, so a failed save leaves the cache as it was.
        _ruleCache.Invalidate(_tenant.TenantId);
    }
}
