using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Automation.Events;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Application.Notifications;
using Alnerio.Application.Printing;
using Alnerio.Domain.Catalog.DailyAvailability;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Entities;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.DailyAvailability;

/// <summary>
/// The daily-availability ledger of one ticket's batch: rolls the business day, moves the counters
/// and prices the batched lines against one day's lock.
/// </summary>
/// <remarks>
/// Events are collected in an <see cref="AvailabilityPending"/> and published through
/// <see cref="PublishAsync"/>, together with a push per touched branch.
/// </remarks>
public sealed class DailyAvailabilityLedger(
    ITenantDbContext db,
    ICurrentTenantService tenant,
    IBusinessCalendarProvider calendars,
    TimeProvider clock,
    IDailyAvailabilityCollisionDetector collisions,
    IPublisher publisher,
    IUserNotificationService push,
    ILogger<DailyAvailabilityLedger> logger)
{
    /// <summary>The audit row of a daily reset that left units over or could not write them off.</summary>
    public const string ResetAuditAction = "DailyAvailabilityReset";

    private bool? _featureOn;

    /// <summary>Whether the whole feature is on for the tenant.</summary>
    public async Task<bool> FeatureOnAsync(CancellationToken ct)
    {
        // The flag is read once per instance, and a missing row reads as off.
        if (_featureOn is { } on) return on;

        var value = await db.FeatureFlags.AsNoTracking()
            .Where(f => f.TenantId == tenant.TenantId && f.FeatureName == "DailyAvailability")
            .Select(f => f.IsEnabled)
            .FirstOrDefaultAsync(ct);
        _featureOn = value;
        return value;
    }

    private DateOnly? _today;
    private readonly Dictionary<(Guid ProductId, Guid BranchId), ProductDailyAvailability?> _configs = [];

    /// <summary>
    /// Today is fixed at first use for the instance's lifetime, so a batch that spans midnight
    /// keeps one business date.
    /// </summary>
    public async Task<DateOnly> TodayAsync(CancellationToken ct) =>
        _today ??= (await calendars.GetAsync(ct)).Today();

    /// <summary>The active day-config of (product, branch). Memoised per instance.</summary>
    private async Task<ProductDailyAvailability?> ActiveConfigAsync(Guid productId, Guid branchId,
        CancellationToken ct)
    {
        if (_configs.TryGetValue((productId, branchId), out var cached)) return cached;
        var config = await db.ProductDailyAvailabilities.AsNoTracking().FirstOrDefaultAsync(
            a => a.ProductId == productId && a.BranchId == branchId && a.IsActive, ct);
        _configs[(productId, branchId)] = config;
        return config;
    }

    private Task<DailyAvailabilityDay?> OpenDayAsync(Guid productId, Guid branchId, CancellationToken ct) =>
        db.DailyAvailabilityDays.AsNoTracking()
            .FirstOrDefaultAsync(d => d.ProductId == productId && d.BranchId == branchId && d.ClosedAt == null, ct);

    /// <summary>The most recently closed day of (product, branch) — the carry-over a roll opens
    /// its new day from.</summary>
    private Task<DailyAvailabilityDay?> LastClosedDayAsync(Guid productId, Guid branchId, CancellationToken ct) =>
        db.DailyAvailabilityDays.AsNoTracking()
            .Where(d => d.ProductId == productId && d.BranchId == branchId && d.ClosedAt != null)
            .OrderByDescending(d => d.BusinessDate)
            .ThenByDescending(d => d.OpenedAt)
            .FirstOrDefaultAsync(ct);

    /// <summary>Whether a day of the product, counted in this unit, is open at the branch right now.</summary>
    public async Task<bool> WouldCountAsync(Guid productId, Guid branchId, string unitCode, CancellationToken ct)
    {
        if (!await FeatureOnAsync(ct) || await ActiveConfigAsync(productId, branchId, ct) is null)
            return false;
        var open = await OpenDayAsync(productId, branchId, ct);
        return open is not null && open.UnitCode == unitCode;
    }

    /// <summary>
    /// The pre-step: ensures every counted product of a batch has a current day — opens whatever
    /// is missing, rolls what is stale — before the writer opens its own transaction.
    /// </summary>
    public async Task EnsureCurrentAsync(Guid branchId, IEnumerable<Guid> productIds, CancellationToken ct)
    {
        // The pre-step commits and publishes its own opens and closes. Inside the writer's
        // transaction they would be committed or rolled back with the writer's work.
        if (db.Database.CurrentTransaction is not null)
            throw new InvalidOperationException(
                "The availability pre-step runs before the writer's transaction (spec §4.1, C1).");
        // Pending changes on the shared context would be saved with the pre-step's own work.
        if (db.ChangeTracker.HasChanges())
            throw new InvalidOperationException(
                "The availability pre-step runs before the writer changes anything.");

        if (!await FeatureOnAsync(ct)) return;

        var ids = productIds.Distinct().ToList();
        if (ids.Count == 0) return;
        var configs = await db.ProductDailyAvailabilities.AsNoTracking()
            .Where(a => a.BranchId == branchId && a.IsActive && ids.Contains(a.ProductId))
            .ToListAsync(ct);
        // Absent products are cached as null too, so later ActiveConfigAsync calls for them skip
        // the database.
        foreach (var id in ids)
            _configs[(id, branchId)] = configs.FirstOrDefault(c => c.ProductId == id);

        // Ascending product order.
        var today = await TodayAsync(ct);
        // Rolling in ascending product id gives every writer the same order in which day rows are
        // taken.
        foreach (var config in configs.OrderBy(c => c.ProductId))
            await RollAsync(config, today, ct);
    }

    /// <summary>Brings one product's day to today.</summary>
    private async Task RollAsync(ProductDailyAvailability config, DateOnly today, CancellationToken ct)
    {
        // Each lost race is retried from a fresh read, up to 5 times. A close followed by an open
        // counts as progress, because the next pass finds the new day.
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            var open = await OpenDayAsync(config.ProductId, config.BranchId, ct);
            // An open day dated today or later needs no roll. Each pass re-reads, so a racing
            // pre-step's progress ends the loop.
            if (open is not null && open.BusinessDate >= today) return;

            bool done;
            if (open is not null)
                done = await CloseDayAsync(open, config, null, today, ct);
            else
            {
                var last = await LastClosedDayAsync(config.ProductId, config.BranchId, ct);
                // A day of today already closed: nothing is reopened by a roll.
                if (last is not null && last.BusinessDate >= today) return;
                done = await OpenOnlyAsync(config, today, last, ct);
            }
            if (done) return;
        }

        logger.LogWarning("Daily availability of product {ProductId} in branch {BranchId} could not be " +
            "rolled; the next write retries", config.ProductId, config.BranchId);

        // The caller refreshes and tries again.
        throw new DailyAvailabilityConflictException("roll lost repeatedly");
    }

    /// <summary>Opens a new day of a (product, branch) that has no open one.</summary>
    private async Task<bool> OpenOnlyAsync(ProductDailyAvailability config, DateOnly today,
        DailyAvailabilityDay? last, CancellationToken ct)
    {
        var tracked = Tracked();
        var unit = await ProductUnitAsync(config.ProductId, ct);
        // The carry-over of the last closed day feeds the opening. With no closed day the carry is
        // 0, and the opening follows only the policy and ResetQuantity.
        var opening = DailyAvailabilityMath.OpeningFor(config.Policy, config.ResetQuantity, last?.Carried ?? 0);
        var day = DailyAvailabilityDay.Open(tenant.TenantId, config, today, unit, opening, clock.GetUtcNow().UtcDateTime,
            // Every opened day captures the branch's selling store as of that moment.
            await SellingStoreAsync(config.BranchId, ct));
        db.DailyAvailabilityDays.Add(day);
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateException ex) when (collisions.IsOpenDayCollision(ex))
        {
            // A racing pre-step opened the same (product, branch, date).
            Abandon(tracked);
            return false;
        }

        var pending = new AvailabilityPending();
        Opened(pending, config, day);
        await PublishAsync(pending, ct);
        return true;
    }

    /// <summary>Closes a day — by the daily reset or a deactivation — and, when
    /// <paramref name="openFor"/> is given, opens the day of that date in the same save.</summary>
    public async Task<bool> CloseDayAsync(DailyAvailabilityDay open, ProductDailyAvailability config,
        string? closeKind = null, DateOnly? openFor = null, CancellationToken ct = default)
    {
        // A write-off the domain refuses is dropped and the day closes without it, but only when
        // the close runs in its own transaction; inside a caller's one the refusal propagates.
        var tracked = Tracked();
        try
        {
            var closed = await CloseDayOnceAsync(open, config, closeKind, openFor, allowWriteOff: true, ct);
            // A lost close may still have left the audit row, notification or next day tracked.
            // They are dropped so the shared context's next save does not write them.
            if (!closed) Abandon(tracked);
            return closed;
        }
        catch (DomainException ex) when (db.Database.CurrentTransaction is null)
        {
            // Entities the failed attempt added, such as a write-off, audit row or next day, are
            // detached so the retry's save cannot carry them.
            Abandon(tracked);
            logger.LogWarning(ex, "Daily reset write-off of product {ProductId} in branch {BranchId} " +
                "for {Date} was refused ({Code}); the day closes without it",
                open.ProductId, open.BranchId, open.BusinessDate, ex.Code);
            // The retry runs with the same open snapshot. This relies on the first attempt's
            // conditional close having been rolled back with its own transaction, so Sequence
            // still matches.
            var closedAnyway = await CloseDayOnceAsync(open, config, closeKind, openFor, allowWriteOff: false,
                ct, ex.Code);
            if (!closedAnyway) Abandon(tracked);
            return closedAnyway;
        }
    }

    /// <summary>Every entity the tracker holds right now — the scope <see cref="Abandon"/> keeps.</summary>
    private HashSet<object> Tracked() =>
        db.ChangeTracker.Entries().Select(e => e.Entity).ToHashSet(ReferenceEqualityComparer.Instance);

    /// <summary>Detaches everything tracked since the marker, so a refused attempt leaves nothing
    /// behind to ride the next save.</summary>
    private void Abandon(HashSet<object> before)
    {
        foreach (var entry in db.ChangeTracker.Entries().ToList())
            if (!before.Contains(entry.Entity))
                entry.State = EntityState.Detached;
    }

    private async Task<bool> CloseDayOnceAsync(DailyAvailabilityDay open, ProductDailyAvailability config,
        string? closeKind, DateOnly? openFor, bool allowWriteOff, CancellationToken ct, string? refusal = null)
    {
        // Outside a caller's transaction the close runs in its own, commits it and publishes;
        // inside one, committing is the caller's business.
        var now = clock.GetUtcNow().UtcDateTime;
        var ownTransaction = db.Database.CurrentTransaction is null;
        await using var tx = ownTransaction ? await db.Database.BeginTransactionAsync(ct) : null;

        // The optimistic control: the day closes only if no writer moved it since it was read.
        if (await db.DailyAvailabilityDays
                .Where(d => d.Id == open.Id && d.ClosedAt == null && d.Sequence == open.Sequence)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(d => d.ClosedAt, now)
                    .SetProperty(d => d.Sequence, open.Sequence + 1), ct) == 0)
            return false;

        var close = closeKind == "Deactivated"
            ? DailyAvailabilityMath.Deactivate(open.Counters)
            : DailyAvailabilityMath.Close(open.Counters, config.Policy);
        // Three outcomes are possible. If a write-off is due and allowed, it is posted. If it is
        // due but refused, it is recorded as "NotPosted" with 0 base. If none is due, it is
        // recorded as "None".
        var writeOff = close.WriteOffDue
            ? allowWriteOff ? await DailyResetWriteOff.PostAsync(db, tenant.TenantId, open, close.Leftover, ct)
                : new DailyResetWriteOff.Result("NotPosted", 0)
            : new DailyResetWriteOff.Result("None", 0);

        await db.DailyAvailabilityDays
            .Where(d => d.Id == open.Id)
            .ExecuteUpdateAsync(s => s
                .SetProperty(d => d.CloseKind, close.Kind)
                .SetProperty(d => d.Leftover, close.Leftover)
                .SetProperty(d => d.Carried, close.Carried)
                .SetProperty(d => d.WrittenOffBase, writeOff.WrittenOffBase)
                .SetProperty(d => d.WriteOffStatus, writeOff.Status), ct);

        // A reset is audited only where it records something: a leftover, or a write-off that
        // could not be posted.
        if (close.Kind == "Reset" &&
            (close.Leftover > 0 || writeOff.Status == "NotPosted"))
            db.AuditLog.Add(ResetAudit(open, close, writeOff, refusal, now));

        if (writeOff.Status == "NotPosted")
            await NotifyNotPostedAsync(open, ct);

        DailyAvailabilityDay? created = null;
        if (openFor is { } forDay)
        {
            var unit = await ProductUnitAsync(open.ProductId, ct);
            var opening = DailyAvailabilityMath.OpeningFor(config.Policy, config.ResetQuantity, close.Carried);
            created = DailyAvailabilityDay.Open(tenant.TenantId, config, forDay, unit, opening, now,
                // The selling store as of the open, the same rule a sale-time open keeps.
                await SellingStoreAsync(open.BranchId, ct));
            db.DailyAvailabilityDays.Add(created);
        }

        // A racing roll opened the next day ahead of this close: inside a caller's transaction
        // that is a conflict for the caller to retry; in our own, the close simply lost.
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateException ex) when (collisions.IsOpenDayCollision(ex))
        {
            // Inside a caller's transaction the claim is already applied and cannot be undone
            // here, so the caller must roll back and retry. Returning false would leave a
            // half-done close.
            if (!ownTransaction)
                throw new DailyAvailabilityConflictException("a racing roll opened the day");
            return false;
        }

        if (tx is not null) await tx.CommitAsync(ct);

        // Events are published only after our own commit. Inside a caller's transaction the close
        // may still roll back, so nothing is announced here.
        if (ownTransaction)
        {
            var pending = new AvailabilityPending();
            Closed(pending, config, open, close);
            if (created is not null) Opened(pending, config, created);
            await PublishAsync(pending, ct);
        }

        return true;
    }

    /// <summary>The store sales at the branch draw from, or <c>null</c> when it has none.</summary>
    public Task<Guid?> SellingStoreAsync(Guid branchId, CancellationToken ct) =>
        StoreDirectory.SellingStoreIdAsync(db, tenant.TenantId, branchId, ct);

    /// <summary>Reopens a closed day: swings its ClosedAt back to null, reverses any write-off its
    /// close posted, records the reopen, and recounts it to <paramref name="recountTo"/> when given.
    /// False when the day moved since it was read, or another day of the product is already open.</summary>
    /// <remarks>Runs only outside any transaction, in one of its own.</remarks>
    public async Task<bool> ReopenDayAsync(DailyAvailabilityDay closed, ProductDailyAvailability config,
        decimal? recountTo = null, CancellationToken ct = default)
    {
        if (db.Database.CurrentTransaction is not null)
            throw new InvalidOperationException("A day is reopened in its own transaction.");
        // A day already open counts as reopened, and no transaction is started.
        if (closed.IsOpen) return true;

        var tracked = Tracked();
        var now = clock.GetUtcNow().UtcDateTime;
        // The whole reopen is one transaction: the claim, the reversal, the history row and the recount.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // The claim is an optimistic control: the day must still be exactly the closed one this
        // call observed.
        if (await db.DailyAvailabilityDays.Where(d => d.Id == closed.Id && d.ClosedAt != null
                && d.Sequence == closed.Sequence)
            .ExecuteUpdateAsync(s => s.SetProperty(d => d.Sequence, closed.Sequence + 1), ct) == 0)
            return false;
        // A racing roll may have opened the product's next day meanwhile: the reopen yields to it.
        if (await db.DailyAvailabilityDays.AsNoTracking().AnyAsync(
                d => d.ProductId == closed.ProductId && d.BranchId == closed.BranchId && d.ClosedAt == null,
                ct))
            return false;

        // Only a close that actually posted a write-off has anything to reverse. With "NotPosted"
        // or "None", WrittenOffBase is 0.
        if (closed.WrittenOffBase > 0) await DailyResetWriteOff.ReverseAsync(db, tenant.TenantId, closed, ct);

        await db.DailyAvailabilityDays.Where(d => d.Id == closed.Id)
            .ExecuteUpdateAsync(s => s
                .SetProperty(d => d.ClosedAt, (DateTime?)null)
                .SetProperty(d => d.CloseKind, (string?)null)
                .SetProperty(d => d.Leftover, 0m)
                .SetProperty(d => d.Carried, 0m)
                .SetProperty(d => d.WrittenOffBase, 0m)
                .SetProperty(d => d.WriteOffStatus, "None"), ct);
        // The old, new and set values are all the day's Remaining, because the reopen itself
        // leaves the count unchanged.
        db.DailyAvailabilityAdjustments.Add(DailyAvailabilityAdjustment.Create(tenant.TenantId,
            closed.Id, "Reopen", closed.Remaining, closed.Remaining,
            closed.Remaining, tenant.UserId, tenant.TerminalId, now, null));

        var pending = new AvailabilityPending();
        pending.Touch(closed.BranchId, closed.ProductId);
        pending.Events.Add(Event(closed.BranchId, closed.ProductId, "DayOpened",
            closed.Remaining, closed.BusinessDate, config.Policy));

        if (recountTo is { } counted)
        {
            // The reopen is written by ExecuteUpdate in this transaction, so the day now reads as
            // open and the lock below can take it.
            var day = await LockDayAsync(closed.Id, config, ct);
            var move = DailyAvailabilityMath.Recount(day.Counters, counted);
            await WriteCountersAsync(day, move.Counters, ct);
            db.DailyAvailabilityAdjustments.Add(DailyAvailabilityAdjustment.Create(tenant.TenantId,
                day.Id, "Set", counted, day.Counters.Remaining, move.Counters.Remaining,
                tenant.UserId, tenant.TerminalId, now, null));
            Moved(pending, day, move);
        }

        try
        {
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch
        {
            Abandon(tracked);
            throw;
        }

        await PublishAsync(pending, ct);
        return true;
    }

    /// <summary>
    /// A product with no unit code, or no row at all, opens its day in "EA".
    /// </summary>
    private async Task<string> ProductUnitAsync(Guid productId, CancellationToken ct) =>
        await db.Products.AsNoTracking().Where(p => p.Id == productId).Select(p => p.UnitCode).FirstOrDefaultAsync(ct) ?? "EA";

    private AuditLogEntry ResetAudit(DailyAvailabilityDay day, DayClose close, DailyResetWriteOff.Result writeOff,
        string? refusal, DateTime now) =>
        AuditLogEntry.Create(Guid.Empty, ResetAuditAction,
            JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["productId"] = day.ProductId,
                ["branchId"] = day.BranchId,
                ["businessDate"] = day.BusinessDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                ["leftover"] = close.Leftover,
                ["writtenOffBase"] = writeOff.WrittenOffBase,
                ["writeOffStatus"] = writeOff.Status,
                ["refusal"] = refusal,
                ["triggeredByUserId"] = tenant.UserId,
                ["terminalId"] = tenant.TerminalId,
            }), now, tenant.TenantId);

    /// <summary>Tells the tenant's managers that a reset's write-off could not be posted.</summary>
    private async Task NotifyNotPostedAsync(DailyAvailabilityDay day, CancellationToken ct)
    {
        var product = await db.Products.AsNoTracking().Where(p => p.Id == day.ProductId).Select(p => p.NameAr)
            .FirstOrDefaultAsync(ct);
        var branch = await db.Branches.AsNoTracking().Where(b => b.Id == day.BranchId).Select(b => b.Name)
            .FirstOrDefaultAsync(ct);
        var message = LocalizedNotification.Encode("dailyResetNotPosted", new Dictionary<string, object?>
        {
            ["product"] = product,
            ["branch"] = branch,
            ["date"] = day.BusinessDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        });
        // One notification is added per manager. They are saved with the close's own SaveChanges,
        // so a lost close adds none.
        foreach (var userId in await PrintJobDeadAlerts.ManagersAsync(db, tenant.TenantId, ct))
            db.Notifications.Add(Notification.Create(tenant.TenantId, userId, message, "warning",
                "DailyResetNotPosted"));
    }

    /// <summary>
    /// Moves the counters behind a batch of priced lines of one product: only new lines and lines
    /// that already drew from the day take part; a line in another unit than the day's draws nothing.
    /// </summary>
    /// <remarks>
    /// Without an open day, an increase is refused when the product's over-sell policy blocks;
    /// otherwise the lines simply stop drawing.
    /// </remarks>
    public async Task MoveAsync(Guid productId, Guid branchId, IReadOnlyList<(OrderLine Line, decimal NewHeld, bool IsNew)> lines,
        AvailabilityPending pending, CancellationToken ct)
    {
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException("An availability move runs inside the writer's transaction (spec §4.1).");

        // Only new lines and lines that already drew take part. An existing line with no
        // DailyDrawn never counted and stays out.
        var affected = lines.Where(l => l.IsNew || l.Line.DailyDrawn.HasValue).ToList();
        if (affected.Count == 0) return;

        var config = await FeatureOnAsync(ct) ? await ActiveConfigAsync(productId, branchId, ct) : null;
        if (config is null)
        {
            // Off, or the product has no day config: whatever a line carries is stale.
            foreach (var (line, _, _) in affected) line.SetDailyDrawn(null);
            return;
        }

        var today = await TodayAsync(ct);
        var open = await OpenDayAsync(productId, branchId, ct);
        if (open is null)
        {
            // Only a day of today that already closed explains a missing open day.
            var last = await LastClosedDayAsync(productId, branchId, ct);
            // Without an open day, the only acceptable state is today's day already closed.
            // Anything older means the pre-step did not run for this product.
            if (last is null || last.BusinessDate < today)
                throw new DailyAvailabilityConflictException("no current day: the pre-step opens it");
            // The net increase is the sum of new held minus previously drawn. For example, with a
            // line that drew 2 now holding 5 plus a new line of 1, the increase is (5-2)+1 = 4,
            // which is above 0.
            if (affected.Sum(l => l.NewHeld - (l.IsNew ? 0m : l.Line.DailyDrawn ?? 0m)) > 0 &&
                config.OverSell == "Block")
                throw DailyAvailabilityMath.DayClosed(productId);
            foreach (var (line, _, _) in affected) line.SetDailyDrawn(null);
            return;
        }

        if (open.BusinessDate < today)
            throw new DailyAvailabilityConflictException("the day is from an earlier business day: the pre-step rolls it");

        var day = await LockDayAsync(open.Id, config, ct);

        var existingIds = affected.Where(l => !l.IsNew).Select(l => l.Line.Id).ToList();
        var drawn = existingIds.Count == 0
            ? new Dictionary<Guid, decimal?>()
            : await db.OrderLines.AsNoTracking().Where(o => existingIds.Contains(o.Id))
                .Select(o => new { o.Id, o.DailyDrawn })
                .ToDictionaryAsync(o => o.Id, o => o.DailyDrawn, ct);
        decimal oldTotal = 0, newTotal = 0;
        var priced = new List<(OrderLine Line, decimal NewHeld)>();
        foreach (var (line, newHeld, isNew) in affected)
        {
            if (line.UnitCode != day.UnitCode)
            {
                // Another unit than the day's never draws here.
                line.SetDailyDrawn(null);
                continue;
            }

            // The stored figure wins over the in-memory one for lines already saved.
            var previous = isNew ? 0m : drawn.TryGetValue(line.Id, out var stored) ? stored : line.DailyDrawn;
            // A null here means the line never drew from this day, so it is cleared and left out
            // of both totals.
            if (previous is null)
            {
                line.SetDailyDrawn(null);
                continue;
            }

            oldTotal += previous.Value;
            newTotal += newHeld;
            priced.Add((line, newHeld));
        }

        // Only totals move the counters. For example, old 3 and new 5 draw 2 more units, and the
        // per-line figures are stamped afterwards.
        var move = DailyAvailabilityMath.Move(day.Counters, oldTotal, newTotal, day.OverSell, productId, day.UnitCode);

        // Unchanged counters skip the conditional write, so Sequence is not bumped for nothing.
        if (move.Counters != day.Counters)
            await WriteCountersAsync(day, move.Counters, ct);
        foreach (var item in priced)
            item.Line.SetDailyDrawn(item.NewHeld);

        Moved(pending, day, move);
    }

    /// <summary>Locks the line (and, for a counted line, the product's open day) inside the
    /// writer's transaction and reloads the line from the database.</summary>
    public async Task RefreshLineAsync(OrderLine line, Guid branchId, CancellationToken ct, bool lockRow = true)
    {
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException("A line is refreshed inside the writer's transaction (D357).");

        if (line.IsDailyCounted)
            await db.DailyAvailabilityDays
                .Where(d => d.ProductId == line.ProductId && d.BranchId == branchId && d.ClosedAt == null)
                .ExecuteUpdateAsync(s => s.SetProperty(d => d.Sequence, d => d.Sequence), ct);

        // With lockRow the line's row is locked by a no-op UPDATE. Without it the line is only
        // checked to exist. Either way a zero count means the line is gone from the database.
        var found = lockRow
            ? await db.OrderLines.Where(o => o.Id == line.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(o => o.Quantity, o => o.Quantity), ct)
            : await db.OrderLines.AsNoTracking().CountAsync(o => o.Id == line.Id, ct);
        if (found == 0)
            throw new DomainException("ORDER_NOT_FOUND", $"Order line {line.Id} not found on this ticket.");

        await db.Entry(line).ReloadAsync(ct);
    }

    public Task MoveAsync(OrderLine line, Guid branchId, decimal newHeld, bool isNew, AvailabilityPending pending,
        CancellationToken ct) =>
        MoveAsync(line.ProductId, branchId, [(line, newHeld, isNew)], pending, ct);

    /// <summary>Moves the counters of lines that already drew from a day, one product at a time,
    /// in the order of their open days' ids.</summary>
    public async Task MoveManyAsync(Guid branchId, IReadOnlyList<(OrderLine Line, decimal NewHeld)> lines,
        AvailabilityPending pending, CancellationToken ct)
    {
        var byProduct = lines.Where(l => l.Line.DailyDrawn.HasValue).GroupBy(l => l.Line.ProductId).ToList();
        if (byProduct.Count == 0) return;

        var productIds = byProduct.Select(g => g.Key).ToList();
        var dayIds = await db.DailyAvailabilityDays.AsNoTracking()
            .Where(d => d.BranchId == branchId && d.ClosedAt == null && productIds.Contains(d.ProductId))
            .ToDictionaryAsync(d => d.ProductId, d => d.Id, ct);

        // Products with no open day sort under Guid.Empty, so they are moved first and each
        // reports its own conflict in MoveAsync.
        foreach (var group in byProduct.OrderBy(g => dayIds.TryGetValue(g.Key, out var dayId) ? dayId : Guid.Empty))
            await MoveAsync(group.Key, branchId,
                group.Select(l => (l.Line, l.NewHeld, false)).ToList(), pending, ct);
    }

    /// <summary>Serializes writes to one open day and reads its state under that lock: the no-op
    /// UPDATE takes the row lock, which this transaction holds to its end.</summary>
    public async Task<AvailabilityDaySnapshot> LockDayAsync(Guid dayId, ProductDailyAvailability config, CancellationToken ct)
    {
        // The no-op UPDATE of Sequence to itself takes the row lock without changing the day. Zero
        // rows means the day closed after it was read, and nothing is locked.
        if (await db.DailyAvailabilityDays.Where(d => d.Id == dayId && d.ClosedAt == null)
                .ExecuteUpdateAsync(s => s.SetProperty(d => d.Sequence, d => d.Sequence), ct) == 0)
            throw new DailyAvailabilityConflictException("the day closed before the lock");
        var day = await db.DailyAvailabilityDays.AsNoTracking().FirstAsync(d => d.Id == dayId, ct);
        return new AvailabilityDaySnapshot(day.Id, day.ProductId, day.BranchId, day.BusinessDate,
            day.UnitCode, day.Counters, day.Remaining, day.Sequence, config.Policy, config.OverSell);
    }

    /// <summary>The committing half of the counter control: the conditional UPDATE succeeds only
    /// if no other writer moved the day since <paramref name="day"/> was observed.</summary>
    public async Task WriteCountersAsync(AvailabilityDaySnapshot day, DayCounters counters, CancellationToken ct)
    {
        var remaining = counters.Remaining;
        // The Sequence match makes this write fail if any other writer advanced the day after the
        // lock's read. A successful write bumps Sequence by one, so a later write holding the same
        // snapshot fails too.
        if (await db.DailyAvailabilityDays
                .Where(d => d.Id == day.Id && d.Sequence == day.Sequence && d.ClosedAt == null)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(d => d.Added, counters.Added)
                    .SetProperty(d => d.Corrected, counters.Corrected)
                    .SetProperty(d => d.Sold, counters.Sold)
                    .SetProperty(d => d.GivenBack, counters.GivenBack)
                    .SetProperty(d => d.Remaining, remaining)
                    .SetProperty(d => d.Sequence, day.Sequence + 1), ct) == 0)
            throw new DailyAvailabilityConflictException("the day moved under this write");
    }

    internal void Moved(AvailabilityPending pending, AvailabilityDaySnapshot day, AvailabilityMove move)
    {
        // An unchanged move is neither touched nor announced. Only moves that carry a Transition
        // add an event.
        if (move.Counters == day.Counters) return;

        pending.Touch(day.BranchId, day.ProductId);
        if (move.Transition is { } action)
            pending.Events.Add(Event(day.BranchId, day.ProductId, action, move.Counters.Remaining, day.BusinessDate,
                day.Policy));
    }

    private void Opened(AvailabilityPending pending, ProductDailyAvailability config, DailyAvailabilityDay day)
    {
        pending.Touch(day.BranchId, day.ProductId);
        pending.Events.Add(Event(day.BranchId, day.ProductId, "DayOpened",
            day.Remaining, day.BusinessDate, config.Policy));
    }

    /// <summary>The close summary of a day, carrying its leftover.</summary>
    internal void Closed(AvailabilityPending pending, ProductDailyAvailability config, DailyAvailabilityDay day,
        DayClose close)
    {
        pending.Touch(day.BranchId, day.ProductId);
        pending.Events.Add(Event(day.BranchId, day.ProductId, "DayClosed",
            close.Leftover, day.BusinessDate, config.Policy));
    }

    private ProductAvailabilityChangedEvent Event(Guid branchId, Guid productId, string action, decimal remaining,
        DateOnly date, string policy) =>
        new(tenant.TenantId, branchId, tenant.UserId, tenant.TerminalId, productId, action, remaining, date, policy);

    /// <summary>Publishes the staged events and pushes one change notice per touched branch;
    /// failures are logged, never thrown.</summary>
    public async Task PublishAsync(AvailabilityPending pending, CancellationToken ct)
    {
        // Each event and each branch push is tried separately, so one failure does not stop the
        // rest from being sent.
        foreach (var evt in pending.Events)
        {
            try { await publisher.Publish(evt, ct); }
            catch (Exception ex)
            {
                logger.LogError(ex, "ProductAvailabilityChanged {Action} for product {ProductId} failed to publish",
                    evt.Properties["availability.action"],
                    evt.Properties["product.id"]);
            }
        }

        foreach (var (branchId, productIds) in pending.TouchedByBranch)
        {
            try
            {
                await push.SendDailyAvailabilityChangedAsync(tenant.TenantId,
                    new DailyAvailabilityChangedNotification(branchId, [.. productIds]), ct);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Daily availability push failed for branch {BranchId}", branchId);
            }
        }
    }
}
