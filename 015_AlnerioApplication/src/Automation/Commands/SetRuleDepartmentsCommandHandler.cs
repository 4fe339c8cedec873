/*
 * Replaces the department scope of one automation rule and returns the rule as a DTO. Inside a
 * transaction, the handler stamps the rule's ModifiedAt, which also confirms the rule exists. It
 * then reads the rule with its actions, hands the scope replacement to RuleDepartmentScope, saves
 * and commits. A DbUpdateException that the collision detector recognises becomes a
 * ConflictException. Only after a successful commit is the tenant's rule cache invalidated and the
 * departments reloaded for the response.
 */
using Alnerio.Application.Automation.DTOs;
using Alnerio.Application.Automation.Services;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing;
using Alnerio.Domain.Automation.Aggregates;
using Alnerio.Domain.Common;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Automation.Commands;

public partial record SetRuleDepartmentsCommand : IRequest<RuleDto>, IRequirePermission, IAuditableCommand;

public class SetRuleDepartmentsCommandHandler : IRequestHandler<SetRuleDepartmentsCommand, RuleDto>
{
    private readonly ITenantDbContext _db;
    private readonly RuleEngine.Abstractions.IRuleCache _ruleCache;
    private readonly ICurrentTenantService _tenant;
    private readonly IRoutingCollisionDetector _collisions;

    public SetRuleDepartmentsCommandHandler(
        ITenantDbContext db,
        RuleEngine.Abstractions.IRuleCache ruleCache,
        ICurrentTenantService tenant,
        IRoutingCollisionDetector collisions)
    {
        _db = db;
        _ruleCache = ruleCache;
        _tenant = tenant;
        _collisions = collisions;
    }

    public async Task<RuleDto> Handle(SetRuleDepartmentsCommand request, CancellationToken ct)
    {
        var modifiedAt = DateTime.UtcNow;
        RuleDefinition rule;

        try
        {
            await using var transaction = await _db.Database.BeginTransactionAsync(ct);

            // ExecuteUpdateAsync writes straight to the database, bypassing the change tracker, so
            // the timestamp is set without loading the entity. A result of 0 means no row matched
            // the id, and the rule-not-found error is raised before anything else runs.
            var touched = await _db.RuleDefinitions
                .Where(r => r.Id == request.RuleId)
                .ExecuteUpdateAsync(s => s.SetProperty(r => r.ModifiedAt, modifiedAt), ct);
            if (touched == 0)
                throw new DomainException("RULE_NOT_FOUND", $"Rule {request.RuleId} not found.");

            // Read untracked after the update, so the row is known to exist and FirstAsync cannot
            // come back empty here. This read runs inside the same transaction.
            rule = await _db.RuleDefinitions
                .AsNoTracking()
                .Include(r => r.Actions)
                .FirstAsync(r => r.Id == request.RuleId, ct);

            await RuleDepartmentScope.ReplaceAsync(
                _db, _tenant.TenantId, rule.Id, rule.EventType, request.DepartmentIds, ct);

            // Persists whatever ReplaceAsync left pending in the context; the commit that follows
            // makes the timestamp and the scope change visible together.
            await _db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
        }
        catch (DbUpdateException ex) when (_collisions.IsRuleScopeCollision(ex))
        {
            throw new ConflictException(
                "CONCURRENCY_CONFLICT",
                "The rule's department scope was saved from another screen at the same time; refresh and try again.");
        }

        // Reached only when the commit succeeded, so a conflict or a missing rule leaves the
        // cached rules for the tenant untouched.
        _ruleCache.Invalidate(_tenant.TenantId);

        // Actions are sorted here because the Include above applies no ordering. The department
        // list starts empty and is filled in by the with-expression below.
        var result = new RuleDto(
            rule.Id,
            rule.Name,
            rule.EventType,
            rule.ConditionsJson,
            rule.SortOrder,
            rule.IsEnabled,
            rule.IsSystem,
            rule.CreatedAt,
            modifiedAt,
            rule.Actions
                .OrderBy(a => a.SortOrder)
                .Select(a => new RuleActionDto(
                    a.Id,
                    a.ActionType,
                    a.ParametersJson,
                    a.SortOrder,
                    a.ExecutionMode,
                    a.ContinueOnError))
                .ToList(), []);

        var departments = await RuleDepartmentScope.LoadAsync(_db, _tenant.TenantId, rule.Id, ct);

        return result with
        {
            BootstrapKey = rule.BootstrapKey,
            SystemKind = SystemRuleCatalog.WireKindOf(rule.IsSystem, rule.BootstrapKey),
            Departments = departments
        };
    }
}
