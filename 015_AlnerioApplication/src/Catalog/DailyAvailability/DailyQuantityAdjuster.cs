using System.Data;
using FluentValidation;
using Alnerio.Application.Common.Audit;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog.DailyAvailability;
using Alnerio.Domain.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.DailyAvailability;

/// <summary>
/// The one way a daily quantity's counters move: the increment/decrement
/// counter endpoints and the reset route both call this.
/// </summary>
public sealed partial class DailyQuantityAdjuster
{
    private ITenantDbContext _db;
    private ICurrentTenantService _tenant;
    private TimeProvider _clock;
    private DailyAvailabilityLedger _ledger;
    private IDailyAvailabilityCollisionDetector _collisions;
    private ILogger<DailyQuantityAdjuster> _logger;
    private IAuditOutcome _audit;

    /// <summary>Creates the adjuster with the clock, ledger, collision detector, and db.</summary>
    public DailyQuantityAdjuster(
        ITenantDbContext db, ICurrentTenantService tenant, TimeProvider clock,
        DailyAvailabilityLedger ledger, IDailyAvailabilityCollisionDetector collisions,
        ILogger<DailyQuantityAdjuster> logger, IAuditOutcome audit)
    {
        _db = db;
        _tenant = tenant;
        _clock = clock;
        _ledger = ledger;
        _collisions = collisions;
        _logger = logger;
        _audit = audit;
    }

    /// <summary>
    /// Applies a counter change ("Add", otherwise a recount) to the product's
    /// current day in the requested branch.
    /// </summary>
    public Task<DailyAvailabilityRowDto> AdjustAsync(
        Guid productId, Guid? requestedBranchId, string kind, decimal quantity, string idempotencyKey,
        CancellationToken ct)
    {
        // Counter route: the branch is resolved later from the requested one, and no reset change
        // is passed, so the kind and quantity drive the step.
        return RunAsync(productId, requestedBranchId, kind, quantity, idempotencyKey, ct, null,
            resetChange: null);
    }

    /// <summary>
    /// The reset-route apply: the same step with the target Remaining
    /// new = max(0, Remaining + change), applied only while the judged day is
    /// still the current one.
    /// </summary>
    public Task<DailyAvailabilityRowDto> ApplyResetChangeAsync(
        Guid productId, Guid branchId, Guid judgedDayId, decimal change, CancellationToken ct)
    {
        // The reset route always passes a branch, uses "Set" with a zero quantity and no
        // idempotency key; the target comes from the ResetChange instead.
        return RunAsync(productId, branchId, "Set", 0m, idempotencyKey: null, ct, branchId,
            new ResetChange(judgedDayId, change));
    }

    /// <summary>
    /// The reset-choice change the guard-row lock re-checks: the judged day
    /// still current, and the step target Remaining = max(0, current
    /// Remaining + Change).
    /// </summary>
    private sealed record ResetChange(Guid JudgedDayId, decimal Change);

    /// <summary>Idempotency replay for the counter route.</summary>
    private async Task<DailyAvailabilityRowDto> ReplayAsync(
        string key, Guid productId, Guid branchId, string kind, decimal quantity, CancellationToken ct)
    {
        var earlier = await _db.DailyAvailabilityAdjustments.AsNoTracking()
            .Where(a => a.IdempotencyKey == key)
            .Join(
                _db.DailyAvailabilityDays.AsNoTracking(),
                a => a.DayId,
                d => d.Id,
                (a, d) => new { a.Kind, a.Quantity, Day = d })
            .FirstOrDefaultAsync(ct);
        // No earlier adjustment under this key means there is nothing to replay; the caller gets
        // null and goes on to apply the change.
        if (earlier is null)
        {
            return null!;
        }
        // A key is bound to one exact change: the same kind, quantity, product and branch. Any
        // difference is a reused key, not a replay.
        if (earlier.Kind != kind || earlier.Quantity != quantity
            || earlier.Day.ProductId != productId || earlier.Day.BranchId != branchId)
        {
            throw IdempotencyKeyReused.For("change to today's quantities", earlier.Day.Id,
                null, "daily");
        }
        // The replayed row is built from the day the earlier adjustment was recorded against,
        // which may no longer be the current day.
        var closed = earlier.Day;
        // FirstAsync throws if the day's availability row is gone; a stored adjustment is expected
        // to always have one.
        var availability = await _db.ProductDailyAvailabilities.AsNoTracking()
            .FirstAsync(a => a.Id == closed.AvailabilityId, ct);
        return DailyAvailabilityQueries.RowOf(closed, availability, false);
    }
}
