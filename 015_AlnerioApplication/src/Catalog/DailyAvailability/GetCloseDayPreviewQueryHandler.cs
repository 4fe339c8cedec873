using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.DailyAvailability;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.DailyAvailability;

/// <summary>Would-close preview for the open day(s) up to today. Each row shows the closing leftover and the carried-in
/// amount. It also shows the write-off plan that close-day would apply: its status, base quantity and target store. The
/// product's base unit names are included. Read-only: no balance entries are written and nothing is closed. The branch
/// is resolved through the acting-branch rule. "No open day" yields an empty list.</summary>
public sealed class GetCloseDayPreviewQueryHandler(
    ITenantDbContext db,
    ICurrentTenantService tenant,
    DailyAvailabilityLedger ledger) : IRequestHandler<GetCloseDayPreviewQuery, CloseDayPreviewDto>
{
    public async Task<CloseDayPreviewDto> Handle(GetCloseDayPreviewQuery request, CancellationToken ct)
    {
        // Branch comes from the acting-branch rule, so request.BranchId may be overridden.
        var branchId = await DailyAvailabilityQueries.ActingBranchAsync(db, tenant, request.BranchId, ct);
        var today = await ledger.TodayAsync(ct);

        // Sequential on the one DbContext: parallel queryables on a single unbuffered context race each other.
        var candidateRows = await db.DailyAvailabilityDays.AsNoTracking()
            .Where(d => d.BranchId == branchId && d.ClosedAt == null && d.BusinessDate <= today)
            .Join(db.ProductDailyAvailabilities.AsNoTracking().Where(a => a.IsActive),
                d => d.AvailabilityId, a => a.Id, (d, a) => new { Day = d, Config = a })
            .Join(db.Products.AsNoTracking(),
                x => x.Day.ProductId, p => p.Id, (x, p) => new { x.Day, x.Config, p.NameAr, p.InventoryItemId })
            .OrderBy(x => x.NameAr)
            .ToListAsync(ct);

        // Products without an inventory item get no base unit, so their unit names come out null.
        var itemIds = candidateRows.Where(r => r.InventoryItemId.HasValue).Select(r => r.InventoryItemId!.Value).Distinct().ToList();
        var baseUnits = await db.InventoryItems.AsNoTracking()
            .Where(i => itemIds.Contains(i.Id))
            .Join(db.UnitsOfMeasurement.AsNoTracking(), i => i.BaseUomId, u => u.Id, (i, u) => new { i.Id, u.Name, u.NameAr })
            .ToDictionaryAsync(x => x.Id, ct);

        // Plan the write-off first, so the preview shows exactly what close-day would do now.
        var carry = new List<(DailyAvailabilityDay Day,
                              ProductDailyAvailability Config,
                              Guid? ItemId, DayClose Close, DailyResetWriteOff.Plan Idx)>();
        foreach (var d in candidateRows)
        {
            // Close runs on in-memory counters and policy only; nothing is written, so the preview
            // leaves the day open.
            var close = DailyAvailabilityMath.Close(d.Day.Counters, d.Config.Policy);
            // Only a due write-off is planned against the database; otherwise a "None" plan with
            // zero base quantity and no store is used.
            var idx = close.WriteOffDue
                ? await DailyResetWriteOff.PlanAsync(db, tenant.TenantId, d.Day, close.Leftover, ct)
                : new DailyResetWriteOff.Plan("None", 0m, null);
            carry.Add((d.Day, d.Config, d.InventoryItemId, close, idx));
        }
        // Store names are loaded in one query after all plans exist, since the target stores are
        // known only then.
        var storeIds = carry.Where(p => p.Idx.StoreId.HasValue).Select(p => p.Idx.StoreId!.Value).Distinct().ToList();
        var stores = await db.Stores.AsNoTracking()
            .Where(s => storeIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        var lines = carry.Select(p =>
        {
            // availabilityId is taken from the day's ProductId, not the config Id, so the line
            // keys on the product.
            var availabilityId = p.Day.ProductId;
            var policy = p.Config.Policy;
            // The DTO gets both values: Close.Leftover is the closing leftover and Close.Carried
            // is the carried-in amount.
            var leftover = p.Close.Carried;
            var status = p.Idx.Status;
            var writeOffBase = p.Idx.WriteOffBase;
            // A missing item or unit row gives null unit names rather than failing the preview.
            var unit = p.ItemId is { } itemId && baseUnits.TryGetValue(itemId, out var u) ? u : null;
            var storeName = p.Idx.StoreId is { } storeId ? stores.GetValueOrDefault(storeId) : null;
            return new CloseDayPreviewLineDto(availabilityId, p.Day.UnitCode, p.Day.BusinessDate, policy,
                p.Close.Leftover, leftover, status, writeOffBase, unit?.NameAr, unit?.Name, p.Idx.StoreId, storeName);
        }).ToList();

        // With no open day up to today, lines is empty but today is still returned.
        return new CloseDayPreviewDto(today, lines);
    }
}
