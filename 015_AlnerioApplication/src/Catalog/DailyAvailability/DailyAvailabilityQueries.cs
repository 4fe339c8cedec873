using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.DailyAvailability;
using Alnerio.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.DailyAvailability;

/// <summary>
/// Shared read-side helpers for the daily availability screens and their queries. They only read.
/// </summary>
public static class DailyAvailabilityQueries
{
    /// <summary>
    /// Pins the branch a request manages. In the Lobby the request names one explicitly; on a Terminal the
    /// terminal's own branch always wins and anything a client sends is ignored.
    /// </summary>
    public static async Task<Guid> ActingBranchAsync(
        ITenantDbContext db, ICurrentTenantService tenant, Guid? requested, CancellationToken ct)
    {
        // A terminal's own branch overrides whatever the client asked for, so a terminal can never
        // act for another branch.
        if (tenant.TerminalId is { } terminalId)
        {
            var own = await db.Terminals.AsNoTracking()
                .Where(t => t.Id == terminalId).Select(t => t.BranchId).FirstOrDefaultAsync(ct);
            // An empty id means the terminal row was not found, so the request falls back to the
            // tenant's branch and never to the branch it names.
            if (own != Guid.Empty) return own;
            requested = null;
        }

        // Without a requested branch or a tenant branch there is nothing to act for, and the
        // request fails.
        var branchId = requested ?? tenant.BranchId ?? throw new DomainException(
            "DAILY_AVAILABILITY_BRANCH_REQUIRED", "Choose the branch.");
        // A branch is only returned after it is confirmed to exist.
        if (!await db.Branches.AsNoTracking().AnyAsync(b => b.Id == branchId, ct))
            throw new NotFoundException("Branch", branchId);
        return branchId;
    }

    /// <summary>
    /// Every branch configuration of a product, with the quantity of its open day and, for a branch switched off
    /// today, the stock it still holds to finish selling.
    /// </summary>
    public static async Task<List<ProductDailyAvailabilityDto>> ConfigurationsAsync(
        ITenantDbContext db, Guid productId, CancellationToken ct, DateOnly? today = null)
    {
        var configs = await db.ProductDailyAvailabilities.AsNoTracking()
            .Where(a => a.ProductId == productId).ToListAsync(ct);
        // At most one open day per branch is expected; a second one would make the dictionary
        // built from these throw.
        var openDays = await db.DailyAvailabilityDays.AsNoTracking()
            .Where(d => d.ProductId == productId && d.ClosedAt == null).ToListAsync(ct);
        // Throws if the product has two configurations for the same branch.
        var byBranch = configs.ToDictionary(c => c.BranchId);
        // A day left open before today is shown the way the next one will open, so the grid never shows an old count.
        var open = openDays.ToDictionary(
            d => d.BranchId,
            d => today is { } day && d.BusinessDate < day && byBranch.TryGetValue(d.BranchId, out var config)
                ? DailyAvailabilityMath.OpeningFor(config.Policy, config.ResetQuantity,
                    DailyAvailabilityMath.Close(d.Counters, config.Policy).Carried)
                : d.Remaining);
        // A product switched off today shows what its branches still hold to sell. The value is the saved closing,
        // no matter what that day's policy would give next time.
        var switchedOffToday = new Dictionary<Guid, decimal>();
        // Days are ordered by when they opened, so when a branch was switched off more than once
        // today, the last one opened wins.
        if (today is { } date)
            foreach (var stranded in await db.DailyAvailabilityDays.AsNoTracking()
                .Where(d => d.ProductId == productId && d.ClosedAt != null && d.BusinessDate >= date &&
                            d.CloseKind == "Deactivated")
                .OrderBy(d => d.OpenedAt)
                .ToListAsync(ct))
                switchedOffToday[stranded.BranchId] = stranded.Remaining;
        // The stranded stock is only shown for an inactive branch that no longer has an open day.
        return configs.OrderBy(c => c.BranchId).Select(c => new ProductDailyAvailabilityDto(
                c.BranchId, c.Policy, c.ResetQuantity, c.OverSell, c.IsActive,
                open.ContainsKey(c.BranchId), open.TryGetValue(c.BranchId, out var remaining) ? remaining : null,
                !c.IsActive && !open.ContainsKey(c.BranchId) && switchedOffToday.TryGetValue(c.BranchId, out var left)
                    ? left : null))
            .ToList();
    }

    /// <summary>One row per active product of the branch, with every numeric field.</summary>
    public static async Task<List<DailyAvailabilityRowDto>> RowsAsync(
        ITenantDbContext db, DailyAvailabilityLedger ledger, Guid branchId,
        IReadOnlyCollection<Guid>? productIds, CancellationToken ct)
        => await RowsAsync(db, await ledger.TodayAsync(ct), branchId, productIds, ct);

    /// <inheritdoc cref="RowsAsync(ITenantDbContext,DailyAvailabilityLedger,Guid,IReadOnlyCollection{Guid}?,CancellationToken)"/>
    public static async Task<List<DailyAvailabilityRowDto>> RowsAsync(
        ITenantDbContext db, DateOnly today, Guid branchId, IReadOnlyCollection<Guid>? productIds = null, CancellationToken ct = default)
    {
        var configQuery = db.ProductDailyAvailabilities.AsNoTracking()
            .Where(a => a.BranchId == branchId && a.IsActive);
        // Null means every product of the branch; an empty list matches none.
        if (productIds is not null) configQuery = configQuery.Where(a => productIds.Contains(a.ProductId));
        var configs = await configQuery.ToListAsync(ct);
        // Nothing is configured, so the day and unit lookups are skipped.
        if (configs.Count == 0) return [];

        var ids = configs.Select(c => c.ProductId).ToList();
        // The open day comes first, then the latest one.
        var days = (await db.DailyAvailabilityDays.AsNoTracking()
                .Where(d => d.BranchId == branchId && ids.Contains(d.ProductId))
                .OrderByDescending(d => d.ClosedAt == null)
                .ThenByDescending(d => d.BusinessDate)
                .ThenByDescending(d => d.OpenedAt)
                .ToListAsync(ct))
            .GroupBy(d => d.ProductId).ToDictionary(g => g.Key, g => g.First());
        var units = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.UnitCode, ct);

        return configs.OrderBy(c => c.ProductId).Select(c =>
        {
            // The result is null when the product has never had a day at this branch.
            days.TryGetValue(c.ProductId, out var day);
            // A row dated today or later is shown as it is saved, even if it is already closed.
            if (day is not null && day.BusinessDate >= today)
                return RowOf(day, c, projected: false);
            // No row yet today: what the day will open with under this config. No one sold any of it.
            var carried = day is null ? 0
                : day.IsOpen ? DailyAvailabilityMath.Close(day.Counters, c.Policy).Carried : day.Carried;
            // Carried is zero for a product with no history. For example, a carry of 3 with a
            // reset of 10 opens according to the policy in OpeningFor.
            var opening = DailyAvailabilityMath.OpeningFor(c.Policy, c.ResetQuantity, carried);
            // A product without a unit code is shown in "EA". The opening quantity is also the
            // remaining quantity, because nothing was added, corrected, sold or given back.
            return new DailyAvailabilityRowDto(c.ProductId, units.GetValueOrDefault(c.ProductId) ?? "EA",
                c.Policy, c.OverSell, today, opening, 0, 0, 0, 0, opening, DayClosed: false, Projected: true);
        }).ToList();
    }

    /// <summary>
    /// The policy and oversell come from the current config, while the quantities come from the day
    /// row.
    /// </summary>
    public static DailyAvailabilityRowDto RowOf(DailyAvailabilityDay day, ProductDailyAvailability config, bool projected)
        => new(day.ProductId, day.UnitCode, config.Policy, config.OverSell, day.BusinessDate, day.Opening, day.Added,
            day.Corrected, day.Sold, day.GivenBack, day.Remaining, DayClosed: !day.IsOpen, projected);
}
