using Alnerio.Application.Automation.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Mediation;
using Alnerio.RuleEngine.Abstractions;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Automation.Commands;

/// <summary>
/// Adds back a default rule this merchant no longer has a copy of. Identified by <c>BootstrapKey</c>, not by rule id: the
/// whole point is that the rule is gone, so there's no id left to point at (all the listing query hands back is key,
/// name, and event). Permission: <c>settings:manage</c>.
/// </summary>
public record RestoreMissingDefaultRuleCommand(string Key) : IRequest<RuleDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}

public class RestoreMissingDefaultRuleCommandHandler : IRequestHandler<RestoreMissingDefaultRuleCommand, RuleDto>
{
    private readonly ITenantDbContext _db;
    private readonly IRuleCache _ruleCache;
    private readonly ICurrentTenantService _tenant;

    public RestoreMissingDefaultRuleCommandHandler(
        ITenantDbContext db, IRuleCache ruleCache, ICurrentTenantService tenant)
    {
        _db = db;
        _ruleCache = ruleCache;
        _tenant = tenant;
    }

    public async Task<RuleDto> Handle(RestoreMissingDefaultRuleCommand request, CancellationToken ct)
    {
        // A null or padded key is normalised first, so " sys:x " and "sys:x" resolve to the same
        // catalogue entry. Null becomes empty, which fails the lookup below.
        string key = request.Key?.Trim() ?? string.Empty;
        // Unknown keys and non-default kinds get the same error, so the caller can't tell "no such
        // key" from "core rule".
        if (!SystemRuleCatalog.Keys.Contains(key) || SystemRuleCatalog.KindOf(key) != SystemRuleKind.Default)
            throw NotRestorable();

        // Refuses a key that's already present rather than creating a duplicate — the listing query
        // only offers a key once the shop has no copy of it, so hitting this means another tenant
        // admin (or an earlier invocation) restored it first. The rule is there already.
        // Checks every tenant rule regardless of `IsEnabled`, so disabling a restored default can
        // never leave a second copy to be restored on top of it.
        if (await _db.RuleDefinitions.AnyAsync(r => r.BootstrapKey == key, ct))
            throw new DomainException(
                "SYSTEM_RULE_ALREADY_PRESENT", "The shop already has this default rule. Open it and restore it from there.");

        // Built fresh from the catalogue.
        var shipped = await SystemRuleCatalog.FactoryAsync(key, _db, _tenant.TenantId, ct) ?? throw NotRestorable();

        // The shipped name may already belong to another rule the shop created. There is no rule
        // of its own to exclude, so exceptRuleId is null.
        await RuleNames.EnsureFreeAsync(_db, _tenant.TenantId, shipped.Name, exceptRuleId: null, ct);

        _db.RuleDefinitions.Add(shipped);
        // The cache is cleared only after a successful save. If the save throws, the cache keeps
        // its entries.
        await _db.SaveChangesAsync(ct);
        _ruleCache.Invalidate(_tenant.TenantId);

        // A newly added rule has no department rows yet, so the department list is empty.
        return new RuleDto(
            shipped.Id,
            shipped.Name,
            shipped.EventType,
            shipped.ConditionsJson,
            shipped.SortOrder,
            shipped.IsEnabled,
            shipped.IsSystem,
            shipped.CreatedAt,
            shipped.ModifiedAt,
            shipped.Actions.OrderBy(a => a.SortOrder).Select(a => new RuleActionDto(
                a.Id, a.ActionType, a.ParametersJson, a.SortOrder, a.ExecutionMode, a.ContinueOnError)).ToList(),
            new List<RuleDepartmentDto>(),
            key,
            SystemRuleCatalog.WireKindOf(shipped.IsSystem, key),
            null);
    }

    private static DomainException NotRestorable() => new("SYSTEM_RULE_NOT_RESTORABLE",
        "This is a core rule; it cannot be restored or edited.");
}
