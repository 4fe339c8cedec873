/*
 * Checks whether the current tenant is ready to use the point of sale. It reads the tenant's
 * business type, takes the setup requirements defined for that type and gets a count for each
 * requirement key, either from a tenant-scoped query or from an injected readiness helper. A
 * requirement is satisfied when its count is at least one. The tenant is ready when every Required
 * requirement is satisfied, so Recommended ones are reported but never block readiness.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.Services;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Application.Printing.Issuance;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Entities.Aggregates;
using Alnerio.Domain.Entities.Entities;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.Settings;
using Alnerio.Domain.Settings.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Setup;

public sealed class PosReadinessService : IPosReadinessService
{
    private readonly ICurrentTenantService     _tenant;
    private readonly ITenantDbContext          _db;
    private readonly NumberingReadiness        _numbering;
    private readonly StoreReadiness            _stores;
    private readonly ReceiptsReadiness         _receipts;
    private readonly ILogger<PosReadinessService> _logger;

    public PosReadinessService(ICurrentTenantService tenant, ITenantDbContext db,
        NumberingReadiness numbering, StoreReadiness stores, ReceiptsReadiness receipts,
        ILogger<PosReadinessService> logger)
    {
        _tenant = tenant; _db = db; _numbering = numbering; _stores = stores;
        _receipts = receipts; _logger = logger;
    }

    public Task<PosReadinessDto> EvaluateAsync(CancellationToken ct = default)
        => EvaluateAsync(requiredOnly: false, ct);

    public Task<PosReadinessDto> EvaluateRequiredAsync(CancellationToken ct = default)
        => EvaluateAsync(requiredOnly: true, ct);

    /// <param name="requiredOnly">
    /// true ⇒ evaluate only the Required requirements of <see cref="SetupRequirements.For"/>;
    /// false ⇒ evaluate all of them, Recommended ones included.
    /// </param>
    private async Task<PosReadinessDto> EvaluateAsync(bool requiredOnly, CancellationToken ct)
    {
        var tid = _tenant.TenantId;

        // If the tenant has no settings row, FirstOrDefaultAsync yields the default BusinessType,
        // and that default is what gets passed to SetupRequirements.For.
        var businessType = await _db.TenantSettings
            .AsNoTracking()
            .Where(s => s.TenantId == tid)
            .Select(s => s.BusinessType)
            .FirstOrDefaultAsync(ct);

        // With requiredOnly false the filter keeps every definition; with true only Required ones
        // remain.
        var defs = SetupRequirements.For(businessType)
            .Where(d => !requiredOnly || d.Severity == RequirementSeverity.Required)
            .ToList();
        var statuses = new List<RequirementStatusDto>(defs.Count);

        // Counts are awaited one at a time because they all share one DbContext, which does not
        // support concurrent operations.
        foreach (var def in defs)
        {
            var count = await CountAsync(def.Key, tid, ct);
            // The raw count is kept for display; for example, 3 active products gives count 3 and
            // Satisfied true.
            statuses.Add(new RequirementStatusDto(def.Key, def.Severity, count, count >= 1));
        }

        var required = statuses.Count(s => s.Severity == RequirementSeverity.Required);
        var requiredMet = statuses.Count(s => s.Severity == RequirementSeverity.Required && s.Satisfied);
        // With no Required requirements, 0 equals 0 and the tenant reads as ready; with 2 required
        // and 1 met, the result is 1/2 and not ready.
        var ready = requiredMet == required;

        _logger.LogInformation(
            "POS readiness for {TenantId}: {Met}/{Total} required, ready={Ready}",
            tid, requiredMet, required, ready);

        return new PosReadinessDto(ready, requiredMet, required, statuses);
    }

    /// <summary>
    /// Products and categories count only active rows, and opening stock counts stock rows above
    /// zero. An unrecognised key yields 0, so that requirement is unsatisfied.
    /// </summary>
    private Task<int> CountAsync(string key, Guid tid, CancellationToken ct) => key switch
    {
        "products"      => _db.Products.AsNoTracking().CountAsync(p => p.TenantId == tid && p.IsActive, ct),
        "categories"    => _db.Categories.AsNoTracking().CountAsync(c => c.TenantId == tid && c.IsActive, ct),
        "openingStock"  => _db.BranchStocks.AsNoTracking().CountAsync(b => b.TenantId == tid && b.CurrentStock > 0, ct),
        "tables"        => CountTablesAsync(tid, ct),
        "numbering"     => NumberingAsync(tid, ct),
        "stores"        => StoresAsync(tid, ct),
        "receipts"      => ReceiptsAsync(tid, ct),
        _               => Task.FromResult(0),
    };

    /// <summary>
    /// The helper's yes/no answer becomes 1 or 0 so it fits the count-based check in EvaluateAsync.
    /// </summary>
    private async Task<int> NumberingAsync(Guid tid, CancellationToken ct)
        => await _numbering.IsUsableAsync(tid, ct) ? 1 : 0;

    private async Task<int> StoresAsync(Guid tid, CancellationToken ct)
        => await _stores.IsUsableAsync(tid, ct) ? 1 : 0;

    private async Task<int> ReceiptsAsync(Guid tid, CancellationToken ct)
        => await _receipts.IsUsableAsync(tid, ct) ? 1 : 0;

    /// <summary>
    /// Counts the tenant's tables: instances of the seeded table entity type first; if there are
    /// none, instances of active user-created types named "Table"/"طاولة" or backing a floor screen.
    /// </summary>
    private async Task<int> CountTablesAsync(Guid tid, CancellationToken ct)
    {
        var tableTypeIds = await _db.EntityTypes.AsNoTracking()
            .Where(t => t.TenantId == tid && t.BootstrapKey == "wf:shared:entity:table")
            .Select(t => t.Id)
            .ToListAsync(ct);

        if (tableTypeIds.Count > 0)
        {
            var seededInstances = await _db.EntityInstances.AsNoTracking()
                .CountAsync(e => e.TenantId == tid && tableTypeIds.Contains(e.EntityTypeId), ct);

            // A seeded table type with no instances falls through to the user-created types below,
            // not to a result of 0.
            if (seededInstances > 0) return seededInstances;
        }

        // Floor screens, by their Arabic ("الصالة") or English ("Floor") name.
        var floorTypeIds = await _db.EntityScreens.AsNoTracking()
            .Where(s => s.TenantId == tid && (s.Name == "الصالة" || s.Name == "Floor"))
            .Select(s => s.EntityTypeId)
            .ToListAsync(ct);

        // BootstrapKey == null leaves out seeded types, so instances counted above are not counted
        // again here.
        var holders = await _db.EntityTypes.AsNoTracking()
            .Where(t => t.TenantId == tid
                     && t.BootstrapKey == null
                     && t.IsActive
                     && (t.NameEn == "Table" || t.NameAr == "طاولة" || floorTypeIds.Contains(t.Id)))
            .Select(t => t.Id)
            .ToListAsync(ct);

        // Without any matching type, the instance query is skipped and no tables are reported.
        if (holders.Count == 0) return 0;

        return await _db.EntityInstances.AsNoTracking()
            .CountAsync(e => e.TenantId == tid && holders.Contains(e.EntityTypeId), ct);
    }
}
