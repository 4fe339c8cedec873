using Alnerio.Application.Common.Exceptions;
using Alnerio.Domain.Catalog.DailyAvailability;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.DailyAvailability;

public sealed partial class DailyQuantityAdjuster
{
    /// <summary>
    /// The one step both routes share: resolves the branch, replays a known key, brings the day to
    /// today (counter route only), then moves the counters under the day's lock and records the act.
    /// A lost race for the day runs the whole step again.
    /// </summary>
    private Task<DailyAvailabilityRowDto> RunAsync(
        Guid productId, Guid? requestedBranchId, string kind, decimal quantity, string? idempotencyKey,
        CancellationToken ct, Guid? branchId, ResetChange? resetChange) =>
        DailyAvailabilityRetry.RunAsync(_db, _logger, () =>
            RunOnceAsync(productId, requestedBranchId, kind, quantity, idempotencyKey, ct, branchId, resetChange));

    private async Task<DailyAvailabilityRowDto> RunOnceAsync(
        Guid productId, Guid? requestedBranchId, string kind, decimal quantity, string? idempotencyKey,
        CancellationToken ct, Guid? branchId, ResetChange? resetChange)
    {
        var branch = branchId ?? await DailyAvailabilityQueries.ActingBranchAsync(_db, _tenant, requestedBranchId, ct);
        var key = string.IsNullOrWhiteSpace(idempotencyKey) ? null : idempotencyKey.Trim();

        if (key is not null && await ReplayAsync(key, productId, branch, kind, quantity, ct) is { } replayed)
        {
            _audit.Replayed();
            return replayed;
        }

        var config = await _db.ProductDailyAvailabilities.AsNoTracking()
            .FirstOrDefaultAsync(a => a.ProductId == productId && a.BranchId == branch && a.IsActive, ct)
            ?? throw new NotFoundException(nameof(ProductDailyAvailability), productId);

        // The reset route works on the day it judged and never rolls; the counter route first
        // brings the product's day to today.
        if (resetChange is null)
            await _ledger.EnsureCurrentAsync(branch, [productId], ct);

        var open = await _db.DailyAvailabilityDays.AsNoTracking()
            .FirstOrDefaultAsync(d => d.ProductId == productId && d.BranchId == branch && d.ClosedAt == null, ct);
        if (resetChange is not null && open?.Id != resetChange.JudgedDayId)
        {
            // The judged day is no longer the current one: the day that replaced it opened at the
            // new configuration already, so there is nothing left to apply.
            return open is not null
                ? DailyAvailabilityQueries.RowOf(open, config, false)
                : (await DailyAvailabilityQueries.RowsAsync(_db, _ledger, branch, [productId], ct)).First();
        }
        // Today's day already closed: nothing is on sale until it reopens.
        if (open is null) throw DailyAvailabilityMath.DayClosed(productId);

        if (resetChange is null)
        {
            var decimals = await _db.Products.AsNoTracking().Where(p => p.Id == productId)
                .Select(p => p.QuantityDecimals).FirstOrDefaultAsync(ct);
            ProductDailyAvailability.ValidateQuantity(quantity, open.UnitCode, decimals);
        }

        var now = _clock.GetUtcNow().UtcDateTime;
        var tracked = _db.ChangeTracker.Entries().Select(e => e.Entity).ToHashSet(ReferenceEqualityComparer.Instance);
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        var day = await _ledger.LockDayAsync(open.Id, config, ct);
        // Set's target is the count given; the reset route's is the judged change applied to what
        // remains now, never below zero.
        var target = resetChange is { } change ? Math.Max(0m, day.Counters.Remaining + change.Change) : quantity;
        var move = kind == AvailabilityAdjustmentKinds.Add
            ? DailyAvailabilityMath.Add(day.Counters, quantity)
            : DailyAvailabilityMath.Recount(day.Counters, target);

        // Unchanged counters skip the conditional write, so Sequence is not bumped for nothing.
        if (move.Counters != day.Counters)
            await _ledger.WriteCountersAsync(day, move.Counters, ct);
        _db.DailyAvailabilityAdjustments.Add(DailyAvailabilityAdjustment.Create(_tenant.TenantId,
            day.Id, kind, kind == AvailabilityAdjustmentKinds.Add ? quantity : target,
            day.Counters.Remaining, move.Counters.Remaining, _tenant.UserId, _tenant.TerminalId, now, key));

        try
        {
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch (DbUpdateException ex) when (key is not null && _collisions.IsAdjustmentKeyCollision(ex))
        {
            // A racing request under the same key won: this one rolls back and answers as its replay.
            await tx.RollbackAsync(ct);
            foreach (var entry in _db.ChangeTracker.Entries().ToList())
                if (!tracked.Contains(entry.Entity)) entry.State = EntityState.Detached;
            _audit.Replayed();
            return await ReplayAsync(key, productId, branch, kind, quantity, ct);
        }

        _audit.Set("remaining", move.Counters.Remaining);
        if (move.Counters != day.Counters) _audit.Before("remaining", day.Counters.Remaining);

        var pending = new AvailabilityPending();
        _ledger.Moved(pending, day, move);
        await _ledger.PublishAsync(pending, ct);

        _logger.LogInformation("Daily quantity of product {ProductId} in branch {BranchId}: {Kind} {Before} -> {After}",
            productId, branch, kind, day.Counters.Remaining, move.Counters.Remaining);

        var saved = await _db.DailyAvailabilityDays.AsNoTracking().FirstAsync(d => d.Id == day.Id, ct);
        return DailyAvailabilityQueries.RowOf(saved, config, false);
    }
}
