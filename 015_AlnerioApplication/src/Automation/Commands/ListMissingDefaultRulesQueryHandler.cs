using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Automation.Commands;

/// <summary>
/// The default (restorable) rules this merchant currently has no copy of. Compared by <c>BootstrapKey</c>, never
/// by name: a shop may well have renamed one of its defaults (e.g. "Offline → SMS") and must not be told its rule
/// is missing just because the name changed.
/// Checks every tenant rule regardless of <c>IsEnabled</c> — disabled still counts as present, so
/// restoring one can never leave a duplicate behind it.
/// </summary>
public class ListMissingDefaultRulesQueryHandler : IRequestHandler<ListMissingDefaultRulesQuery, List<MissingDefaultRuleDto>>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;

    public ListMissingDefaultRulesQueryHandler(ITenantDbContext db, ICurrentTenantService tenant)
    {
        _db = db;
        _tenant = tenant;
    }

    public async Task<List<MissingDefaultRuleDto>> Handle(ListMissingDefaultRulesQuery request, CancellationToken ct)
    {
        // The query has no tenant filter of its own, so it relies on the context being scoped to
        // the current tenant. It includes disabled rules, so a disabled default still counts as
        // held.
        var held = await _db.RuleDefinitions.AsNoTracking()
            .Where(r => r.BootstrapKey != null)
            .Select(r => r.BootstrapKey!)
            .ToListAsync(ct);
        // The kitchen-send default is only offered while the KitchenDisplay flag exists and is
        // enabled. With no flag row, AnyAsync is false and the key stays hidden.
        bool kitchenDisplay = await _db.FeatureFlags.AsNoTracking()
            .AnyAsync(f => f.FeatureName == "KitchenDisplay" && f.IsEnabled, ct);

        var missing = new List<MissingDefaultRuleDto>();
        foreach (var key in SystemRuleCatalog.Keys.Where(k => SystemRuleCatalog.KindOf(k) == SystemRuleKind.Default))
        {
            // Contains on a List is a linear scan per catalogue key. That is fine while the
            // catalogue stays small.
            if (held.Contains(key)) continue;
            if (key == "sys:kds-send" && !kitchenDisplay) continue; // gated on the feature flag
            // Build the shape once to get a name to display; the handler that restores it will
            // rebuild a fresh one at action time. EventType stays a raw string so the UI can map it
            // onto its own wire enum instead of being tied to the CLR domain enum's numbering.
            var shipped = await SystemRuleCatalog.FactoryAsync(key, _db, _tenant.TenantId, ct);
            // A null from the factory means the catalogue can't build this key for this tenant, so
            // it is left out rather than listed with no name.
            if (shipped is not null) missing.Add(new MissingDefaultRuleDto(key, shipped.Name, shipped.EventType));
        }
        // Ordinal ordering keeps the list stable regardless of culture. For example, "Zeta" sorts
        // before "alpha".
        return missing.OrderBy(m => m.Name, StringComparer.Ordinal).ToList();
    }
}
