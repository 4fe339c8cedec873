using Alnerio.Application.Automation.DTOs;
using Alnerio.Application.Automation.Services;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Automation.Entities;
using Alnerio.Domain.Common;
using Alnerio.Mediation;
using Alnerio.RuleEngine.Abstractions;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Automation.Commands;

/// <summary>
/// Restores an EXISTING rule — one still present in the tenant — whose core version (<c>BootstrapKey</c> set, a
/// default) is known, to its shipped definition, overwriting any local changes (name, event, conditions, actions, target departments).
/// App-layer only — it resets ordinary <c>RuleDefinition</c>/<c>RuleAction</c>/<c>RuleDepartment</c> rows.
///
/// Identified by RULE ID, not by key — a shipped rule can be edited (events, departments, actions), and an edit that
/// renames the rule is invisible to a name-based lookup. A rule that's been deleted can't be taken back this way —
/// <c>RestoreMissingDefaultRuleCommand</c> is the path back for that.
/// </summary>
public record RestoreSystemRuleCommand(Guid RuleId) : IRequest<RuleDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}

public class RestoreSystemRuleCommandHandler : IRequestHandler<RestoreSystemRuleCommand, RuleDto>
{
    private readonly ITenantDbContext _db;
    private readonly IRuleCache _ruleCache;
    private readonly ICurrentTenantService _tenant;

    public RestoreSystemRuleCommandHandler(
        ITenantDbContext db, IRuleCache ruleCache, ICurrentTenantService tenant)
    {
        _db = db;
        _ruleCache = ruleCache;
        _tenant = tenant;
    }

    public async Task<RuleDto> Handle(RestoreSystemRuleCommand request, CancellationToken ct)
    {
        // The rule is read without tracking, so the set-based update below doesn't clash with a
        // tracked copy. The values returned later come from this snapshot plus the shipped shape.
        var existing = await _db.RuleDefinitions.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == request.RuleId, ct)
            ?? throw new DomainException("RULE_NOT_FOUND", $"Rule {request.RuleId} not found.");

        // BootstrapKey is the durable identity of a shipped rule; it is NOT nulled by editing. Restoring resets the
        // rule itself, so the rule MUST be one of the shipped default definitions — a user rule has no core version to
        // reset it to, and any other kind of shipped rule isn't restorable here.
        string? key = existing.BootstrapKey;
        // A cleared key or a non-default kind means there is nothing to reset to. Both cases give
        // the same error.
        if (key is null || SystemRuleCatalog.KindOf(key) != SystemRuleKind.Default)
            throw NotRestorable();

        // Built fresh from the catalogue.
        var shipped = await SystemRuleCatalog.FactoryAsync(key, _db, _tenant.TenantId, ct) ?? throw NotRestorable();

        // A shipped definition can carry a name the shop has since claimed for another rule — check it
        // free, same as create and rename, rather than letting the write below trip the DB's unique index and
        // surface as a 500. This rule's own current name doesn't count: "not changed" isn't a conflict.
        await RuleNames.EnsureFreeAsync(_db, _tenant.TenantId, shipped.Name, exceptRuleId: existing.Id, ct);

        // One timestamp is captured before the transaction, so the stored ModifiedAt and the
        // returned DTO agree exactly.
        var modifiedAt = DateTime.UtcNow;

        // A restore rewrites the rule itself AND throws away its actions and department targets. A crash or
        // connection loss part-way through must not leave a row displayed as fully restored while actually
        // holding a mix of shipped and stale behaviour. Everything lands together, or none of it does.
        await using (var tx = await _db.Database.BeginTransactionAsync(ct))
        {
            // Set-based update, property-by-property off the shipped definition.
            await _db.RuleDefinitions
                .Where(r => r.Id == existing.Id)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(r => r.Name, shipped.Name)
                    .SetProperty(r => r.EventType, shipped.EventType)
                    .SetProperty(r => r.ConditionsJson, shipped.ConditionsJson)
                    .SetProperty(r => r.ModifiedAt, modifiedAt),
                    ct);

            // The EXISTING rule keeps its own id — rebuilding the shape would silently renumber a rule the merchant has
            // already pointed things at.
            await _db.RuleActions.Where(a => a.RuleId == existing.Id).ExecuteDeleteAsync(ct);

            foreach (var action in shipped.Actions)
            {
                _db.RuleActions.Add(RuleAction.Create(
                    _tenant.TenantId, existing.Id, action.ActionType, action.ParametersJson,
                    action.SortOrder, action.ExecutionMode, action.ContinueOnError));
            }

            // Existing department targets are checked against the shipped event type inside the
            // transaction, so a scope left over from the old event is resolved with the rest.
            await RuleDepartmentScope.EnsureEventCompatibleAsync(_db, _tenant.TenantId, existing.Id, shipped.EventType, ct);

            // The ExecuteUpdate and ExecuteDelete calls above run immediately. SaveChanges writes
            // only the tracked inserts, and both happen inside this transaction.
            await _db.SaveChangesAsync(ct);
            // If commit is never reached, disposing the transaction rolls everything back,
            // including the update and the delete.
            await tx.CommitAsync(ct);
        }
        // The cache is invalidated after commit, so readers can't reload the pre-commit state into
        // it.
        _ruleCache.Invalidate(_tenant.TenantId);

        // Actions are re-read from the database to return the ids that were just inserted, in
        // their saved sort order.
        var actions = await _db.RuleActions.AsNoTracking()
            .Where(a => a.RuleId == existing.Id)
            .OrderBy(a => a.SortOrder)
            .Select(a => new RuleActionDto(
                a.Id, a.ActionType, a.ParametersJson, a.SortOrder, a.ExecutionMode, a.ContinueOnError))
            .ToListAsync(ct);

        return new RuleDto(
            existing.Id,
            shipped.Name,
            shipped.EventType,
            shipped.ConditionsJson,
            existing.SortOrder,
            existing.IsEnabled,
            existing.IsSystem,
            existing.CreatedAt,
            modifiedAt,
            actions,
            await RuleDepartmentScope.LoadAsync(_db, _tenant.TenantId, existing.Id, ct),
            key,
            SystemRuleCatalog.WireKindOf(existing.IsSystem, key),
            null);
    }

    // Shared by every case where the rule has no shipped default definition to go back to.
    private static DomainException NotRestorable() => new("SYSTEM_RULE_NOT_RESTORABLE",
        "This is a core rule; it cannot be restored or edited.");
}
