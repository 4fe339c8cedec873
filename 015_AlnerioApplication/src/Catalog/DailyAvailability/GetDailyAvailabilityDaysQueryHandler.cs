/*
 * Builds the list of daily availability records for one branch and business date, each with its
 * product names, base unit names and a trail of adjustments. Handle opens the scope returned by
 * the snapshot service and runs ReadAsync inside it, so every query below runs before that scope
 * is disposed. ReadAsync loads the days first, then fetches adjustments, user names and base units
 * in one query each, and joins them in memory per day.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.DailyAvailability;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.DailyAvailability;

public sealed class GetDailyAvailabilityDaysQueryHandler
    : IRequestHandler<GetDailyAvailabilityDaysQuery, List<DailyAvailabilityDayDto>>
{
    private readonly ITenantDbContext db;
    private readonly IReadSnapshot snapshot;

    public GetDailyAvailabilityDaysQueryHandler(ITenantDbContext db, IReadSnapshot snapshot)
    {
        this.db = db;
        this.snapshot = snapshot;
    }

    public async Task<List<DailyAvailabilityDayDto>> Handle(
        GetDailyAvailabilityDaysQuery request, CancellationToken ct)
    {
        // The discard holds the scope for the rest of the method, so disposal waits until
        // ReadAsync has fully completed.
        await using var _ = await snapshot.BeginAsync(db, ct);
        return await ReadAsync(request, ct);
    }

    private async Task<List<DailyAvailabilityDayDto>> ReadAsync(
        GetDailyAvailabilityDaysQuery request, CancellationToken ct)
    {
        // The inner join drops any day whose product row is missing; the result is sorted by
        // Arabic product name, then by opening time for repeated products.
        var rows = await db.DailyAvailabilityDays.AsNoTracking()
            .Where(d => d.BranchId == request.BranchId && d.BusinessDate == request.Date)
            .Join(db.Products.AsNoTracking(),
                d => d.ProductId,
                p => p.Id,
                (d, p) => new { Day = d, p.NameAr, p.NameEn, p.InventoryItemId })
            .OrderBy(x => x.NameAr)
            .ThenBy(x => x.Day.OpenedAt)
            .ToListAsync(ct);

        // Returning early skips the three follow-up queries when no day matches.
        if (rows.Count == 0)
            return new List<DailyAvailabilityDayDto>();

        var dayIds = rows.Select(d => d.Day.Id).ToList();

        // The whole day's movement, oldest first so before/after read on a continuous line.
        var adjustments = await db.DailyAvailabilityAdjustments.AsNoTracking()
            .Where(a => dayIds.Contains(a.DayId))
            .OrderBy(a => a.At)
            .ToListAsync(ct);

        // Who did each movement — one query for the page, and a missing user is not an error.
        var userIds = adjustments.Select(a => a.UserId).Distinct().ToList();
        // A user id that has no profile row simply gets no entry here.
        var users = await db.UserProfiles.AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        // Each product's base unit, named both ways.
        var itemIds = rows.Where(d => d.InventoryItemId != null)
            .Select(d => d.InventoryItemId!.Value)
            .Distinct()
            .ToList();
        // Items whose base unit id matches no unit are left out of this dictionary, so their unit
        // names come out null below.
        var baseUnits = await db.InventoryItems.AsNoTracking()
            .Where(i => itemIds.Contains(i.Id))
            .Join(db.UnitsOfMeasurement.AsNoTracking(),
                i => i.BaseUomId,
                u => u.Id,
                (i, u) => new { i.Id, Name = u.Name, NameAr = u.NameAr })
            .ToDictionaryAsync(x => x.Id, ct);

        return rows.Select(x =>
        {
            var d = x.Day;

            // For example, a product with no inventory item, or with an item absent from
            // baseUnits, gets a null base unit.
            string? baseUnit = x.InventoryItemId != null && baseUnits.TryGetValue(x.InventoryItemId.Value, out var item) ? item.Name : null;

            // Filtering the already sorted list keeps each day's trail in time order; an empty
            // user id yields a null name without a lookup.
            var trail = adjustments
                .Where(a => a.DayId == d.Id)
                .Select(a => new DailyAvailabilityAdjustmentDto(
                    a.Kind,
                    a.Quantity,
                    a.RemainingBefore,
                    a.RemainingAfter,
                    a.UserId == Guid.Empty ? null : users.GetValueOrDefault(a.UserId),
                    a.At))
                .ToList();

            // Repeats the lookup from above to take the Arabic unit name.
            string? baseUnitAr = x.InventoryItemId != null && baseUnits.TryGetValue(x.InventoryItemId.Value, out var a) ? a.NameAr : null;

            return new DailyAvailabilityDayDto(
                d.Id,
                d.ProductId,
                x.NameAr,
                x.NameEn,
                d.UnitCode,
                d.BusinessDate,
                d.Opening,
                d.Added,
                d.Corrected,
                d.Sold,
                d.GivenBack,
                d.Remaining,
                d.OpenedAt,
                d.ClosedAt,
                d.CloseKind,
                d.Leftover,
                d.Carried,
                d.WrittenOffBase,
                baseUnit,
                d.WriteOffStatus,
                trail,
                baseUnitAr);
        }).ToList();
    }
}
