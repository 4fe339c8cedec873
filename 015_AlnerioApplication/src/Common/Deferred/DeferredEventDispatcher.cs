using System.Globalization;
using System.Threading;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common.Entities;
using Alnerio.RuleEngine.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Common.Deferred;

/// <summary>
/// The runner that executes reactions after their transaction committed.
/// <list type="bullet">
/// <item><description>Durability is the ROW, not the wake-up. A poll every few
/// seconds finds the committed pending rows.</description></item>
/// <item><description><b>Exactly one escalation per failed row, never a retry.</b>
/// A reaction that half-applied cannot be replayed blindly. The row parks as
/// <c>Failed</c> with the original kind and payload intact.</description>
/// </item>
/// </list>
/// <para>
/// Scheduling is an injected <see cref="TimeProvider"/>: production uses
/// <c>TimeProvider.System</c>, tests use a controllable clock.
/// </para>
/// </summary>
public sealed class DeferredEventDispatcher(
    IServiceScopeFactory scopes,
    TimeProvider clock,
    ILogger<DeferredEventDispatcher> logger)
{
    /// <summary>
    /// Upper bound on rows dispatched by one poll. The rest wait for the next poll.
    /// </summary>
    public const int PollBatch = 50;

    /// <summary>
    /// Fixed FIRST in every note written by the dispatcher. Match on these and
    /// never on translated text.
    /// </summary>
    public const string ClaimNotePrefix = "Dispatch started";
    /// <summary>
    /// Written while a restart recovery is running on the row.
    /// </summary>
    public const string RecoveringNotePrefix = "Recovering after a restart";
    /// <summary>
    /// Written when recovery leaves the row Failed for a manager to look at.
    /// </summary>
    public const string NeedsReviewNotePrefix = "Needs review after a restart";

    // Row-age floor of the default poll.
    public static readonly TimeSpan PollFloor = TimeSpan.FromSeconds(5);

    // Fixed per process: changes only at a real process boundary.
    public static readonly Guid BootId = Guid.NewGuid();

    // SQLite only: one dispatcher operation at a time.
    private static readonly SemaphoreSlim SqliteGate = new(1, 1);
    private static readonly AsyncLocal<bool> HoldsGate = new();

    /// <summary>
    /// Background work runs with the wildcard permission, not a user's.
    /// </summary>
    private static readonly IReadOnlyList<string> BackgroundPermissions = ["*"];

    private static readonly TestHook<Func<Guid, Task>> AfterClaimHook = new();

    /// <summary>
    /// How recent a receipt row must be for a restart re-drive to trust it. An
    /// older row goes to review instead - waiting is preferred to guessing.
    /// </summary>
    public static readonly TimeSpan RecentReplayWindow = TimeSpan.FromHours(2);

    private static readonly HashSet<string> ReplayableKinds = new()
    {
        // An effect on the ticket saying nothing about its money:
        // re-derivable from the current phase, always the latest one.
        "TicketStateChanged",
        "TicketVoided",
        "TicketCreated",
        "TicketStatusChanged",
        // A receipt the finance document engine did not finish.
        "ReceiptIssuance"
    };

    private static string ClaimNote(DateTime now) =>
        $"{ClaimNotePrefix} by boot {BootId:N} at {now:O}; outcome is uncertain until completion. Do not replay without reconciliation.";

    private static DateTime? ClaimedAt(string note)
    {
        var start = note.IndexOf(" at ", StringComparison.Ordinal);
        var end = start < 0 ? -1 : note.IndexOf(';', start);
        if (end < 0)
        {
            return null;
        }

        return DateTime.TryParse(note[(start + 4)..end], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at) ? at : null;
    }

    internal static Func<Guid, Task>? AfterClaimForTests
    {
        get => AfterClaimHook.Value;
        set => AfterClaimHook.Value = value;
    }

    public async Task DispatchAsync(IReadOnlyList<(Guid TenantId, Guid Id)> rows, CancellationToken ct)
    {
        // Rows run one after another. Each is claimed on its own, so a row already taken elsewhere
        // is skipped.
        foreach (var (rowTenant, rowId) in rows)
        {
            await DispatchOneAsync(rowTenant, rowId, ct);
        }
    }

    /// <summary>
    /// Dispatches every pending row. Bounded (one poll executes at most a fixed
    /// number of reactions): the cap defers work to the next poll rather than
    /// dropping it.
    /// </summary>
    public Task<int> PollAsync(Guid? tenantId, CancellationToken ct) => PollAsync(tenantId, PollFloor, ct);

    /// <summary>
    /// Polls with an explicit row-age floor.
    /// </summary>
    internal async Task<int> PollAsync(Guid? tenantId, TimeSpan floor, CancellationToken ct)
    {
        List<(Guid, Guid)> dispatched;
        using (var scope = scopes.CreateScope())
        {
            if (tenantId is { } scoped)
            {
                scope.ServiceProvider
                    .GetRequiredService<ICurrentTenantService>()
                    .SetTenant(scoped, Guid.Empty, null, BackgroundPermissions);
            }

            var db = scope.ServiceProvider.GetRequiredService<ITenantDbContext>();
            var now = clock.GetUtcNow();
            // Adding one tick turns the strict "<" below into "at least floor old": with now
            // 12:00:10 and a 5 s floor, rows created at or before 12:00:05 qualify.
            var before = now.UtcDateTime - floor + TimeSpan.FromTicks(1);

            var claimable = db.DeferredEvents.AsNoTracking()
                .Where(e => e.Status == "Pending" && e.CreatedAt < before);
            if (tenantId is { } scopedTenant)
            {
                claimable = claimable.Where(e => e.TenantId == scopedTenant);
            }

            // Oldest first, so the PollBatch cap defers the newest rows to the next poll.
            var pending = await claimable
                .OrderBy(e => e.CreatedAt)   // stable tail order
                .Take(PollBatch)
                .Select(e => new { e.TenantId, e.Id })
                .ToListAsync(ct);

            dispatched = pending.Select(e => (e.TenantId, e.Id)).ToList();
        }

        // The query scope is already disposed here. Each row is claimed and handled in its own
        // scopes.
        foreach (var (rowTenant, rowId) in dispatched)
        {
            await DispatchOneAsync(rowTenant, rowId, ct);
        }

        // Returns how many rows were attempted, not how many succeeded. A count equal to PollBatch
        // suggests more work is waiting.
        return dispatched.Count;
    }

    private async Task DispatchOneAsync(Guid tenantId, Guid id, CancellationToken ct)
    {
        var gated = false;

        try
        {
            using var claimScope = scopes.CreateScope();
            claimScope.ServiceProvider.GetRequiredService<ICurrentTenantService>()
                .SetTenant(tenantId, Guid.Empty, null, BackgroundPermissions);
            var db = claimScope.ServiceProvider.GetRequiredService<ITenantDbContext>();

            // AsyncLocal lets a dispatch already running in this async flow skip the wait. A
            // second WaitAsync on a count-1 semaphore from the same flow would never return.
            if (!HoldsGate.Value
                && (db.Database.ProviderName?.Contains("Sqlite", StringComparison.OrdinalIgnoreCase) ?? false))
            {
                await SqliteGate.WaitAsync(ct);
                gated = true;
                HoldsGate.Value = true;
            }

            // Let any number of pods race the dispatch; only one claims it. The
            // claim note keeps the attempt visible instead of silently re-running
            // half-applied side effects.
            var claimNote = ClaimNote(clock.GetUtcNow().UtcDateTime);
            // The claim moves the row straight from Pending to Failed with the claim note. If the
            // process dies mid-handler, the row stays Failed with ClaimNotePrefix, which is
            // exactly what RecoverInterruptedAsync looks for. Only the updater that sees Pending
            // gets a count of 1.
            var claimed = await db.DeferredEvents
                .Where(e => e.TenantId == tenantId && e.Id == id && e.Status == "Pending")
                .ExecuteUpdateAsync(s => s.SetProperty(e => e.Status, "Failed")
                                          .SetProperty(e => e.LastError, claimNote)
                                          .SetProperty(e => e.DoneAt, (DateTime?)null), ct);
            // Zero means another dispatcher already claimed the row, or it is no longer Pending.
            if (claimed == 0)
            {
                return; // already claimed or gone
            }

            var row = await db.DeferredEvents.AsNoTracking().FirstAsync(e => e.Id == id, ct);

            // Take hands the hook out once; it runs after the claim is committed and before the
            // handler.
            var afterClaim = AfterClaimHook.Take();
            if (afterClaim != null)
            {
                await afterClaim(id);
            }

            IDeferredPayload payload;
            try
            {
                payload = DeferredEventCodec.Deserialize(row.Kind, row.PayloadVersion, row.PayloadJson);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex,
                    "Deferred event {RowId} ({Kind} v{Version}) cannot be read; marked Failed",
                    id, row.Kind, row.PayloadVersion);
                await MarkFailedAsync(db, id, ex, ct);
                return;
            }

            // The first registered handler whose Kind matches wins. A kind with no handler is
            // parked as Failed, never retried.
            var handler = claimScope.ServiceProvider.GetServices<IDeferredEventHandler>()
                .FirstOrDefault(h => h.Kind == row.Kind);
            if (handler is null)
            {
                logger.LogError("No handler for deferred event kind {Kind} ({RowId}); marked Failed", row.Kind, id);
                await MarkFailedAsync(db, id, new InvalidOperationException("No handler for " + row.Kind + "."), ct);
                return;
            }

            using var work = scopes.CreateScope();
            var payloadScope = payload.Scope;
            // A payload whose tenant differs from its row's tenant fails without running any
            // handler.
            if (payloadScope.TenantId != row.TenantId)
            {
                await MarkFailedAsync(db, id,
                    new InvalidOperationException("Deferred payload tenant does not match its row."), ct);
                return;
            }

            work.ServiceProvider.GetRequiredService<DeferredDispatchContext>().EventId = row.Id;
            var tenants = work.ServiceProvider.GetRequiredService<ICurrentTenantService>();
            // An empty BranchId in the payload means "no branch" and is passed as null.
            tenants.SetTenant(payloadScope.TenantId,
                              payloadScope.UserId,
                              payloadScope.BranchId == Guid.Empty ? null : payloadScope.BranchId,
                              BackgroundPermissions,
                              payloadScope.TerminalId);

            try
            {
                await handler.HandleAsync(payload, work.ServiceProvider, ct);
                await db.DeferredEvents
                    .Where(e => e.TenantId == tenantId && e.Id == id)
                    .ExecuteUpdateAsync(s => s.SetProperty(e => e.Status, "Done")
                                              .SetProperty(e => e.LastError, (string?)null)
                                              .SetProperty(e => e.DoneAt, clock.GetUtcNow().UtcDateTime), ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(
                    ex,
                    "Deferred event {RowId} ({Kind}) failed; marked Failed, never retried",
                    id,
                    row.Kind);

                // The row is marked Failed before the failure bell, so its recorded state never
                // depends on whether the bell succeeds.
                await MarkFailedAsync(db, id, ex, ct);
                try
                {
                    await handler.OnFailedAsync(payload, work.ServiceProvider, ex, ct);
                }
                catch (Exception bellEx) when (bellEx is not OperationCanceledException)
                {
                    logger.LogError(bellEx, "The failure bell of deferred event {RowId} failed", id);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "Deferred event {RowId} could not be dispatched", id);
        }
        finally
        {
            // Only a call that acquired the gate clears the flag and releases it. Nested calls
            // that skipped the wait leave it held.
            if (gated)
            {
                HoldsGate.Value = false;
                SqliteGate.Release();
            }
        }
    }

    /// <summary>
    /// Failed rows that lost a dispatch to a crash or an expired statement
    /// timeout. Parking them forever "for review" is the wrong answer: every
    /// replayable reaction re-runs and converges, and what did not re-run is
    /// where the operator's attention goes.
    /// </summary>
    public async Task<int> RecoverInterruptedAsync(Guid? tenantId, TimeSpan minClaimAge, CancellationToken ct, Guid? currentBootId = null)
    {
        // "N" format matches the {BootId:N} written by ClaimNote, so the Contains check below
        // compares like with like.
        var ownBoot = (currentBootId ?? BootId).ToString("N");

        List<(Guid, Guid, string)> stale;
        using (var scope = scopes.CreateScope())
        {
            if (tenantId is { } rt)
            {
                scope.ServiceProvider
                    .GetRequiredService<ICurrentTenantService>()
                    .SetTenant(rt, Guid.Empty, null, BackgroundPermissions);
            }

            var db = scope.ServiceProvider.GetRequiredService<ITenantDbContext>();
            // Only rows whose note still starts with the claim prefix are swept. Rows rewritten to
            // the recovering or needs-review notes no longer match, so this sweep never picks them
            // up again.
            var candidates = db.DeferredEvents.AsNoTracking()
                .Where(e => e.Status == "Failed"
                            && e.LastError != null
                            && e.LastError.StartsWith(ClaimNotePrefix));
            if (tenantId is { } scoped)
            {
                candidates = candidates.Where(e => e.TenantId == scoped);
            }

            // A claim is treated as stale only once it was claimed at least minClaimAge ago, per the
            // time in its claim note (creation time when the note carries none).
            var cutoff = clock.GetUtcNow().UtcDateTime - minClaimAge;

            // This is a recovery sweep, not a poll: the list is capped, and
            // claim-time ordering keeps consecutive sweeps marching.
            var claims = await candidates
                .OrderBy(e => e.CreatedAt)
                .Take(500)
                .Select(e => new { e.TenantId, e.Id, e.LastError, e.CreatedAt })
                .ToListAsync(ct);

            // A claim of the current boot may still be running in this process.
            stale = claims.Where(e => !e.LastError!.Contains(ownBoot, StringComparison.Ordinal)
                                      && (ClaimedAt(e.LastError!) ?? e.CreatedAt) <= cutoff)
                .Select(e => (e.TenantId, e.Id, e.LastError!)).ToList();
        }

        // Counts rows that finished as Done and rows moved to review. Skipped and thrown rows are
        // not counted.
        var repaired = 0;
        foreach (var (rowTenant, id, observedNote) in stale)
        {
            if (await RecoverOneAsync(rowTenant, id, observedNote, ct))
            {
                repaired++;
            }
        }

        return repaired;
    }

    private async Task<bool> RecoverOneAsync(Guid tenantId, Guid id, string observedNote, CancellationToken ct)
    {
        try
        {
            using var claimScope = scopes.CreateScope();
            claimScope.ServiceProvider.GetRequiredService<ICurrentTenantService>()
                .SetTenant(tenantId, Guid.Empty, null, BackgroundPermissions);
            var db = claimScope.ServiceProvider.GetRequiredService<ITenantDbContext>();

            // Guarded on the EXACT note this row was read with. A dispatcher may
            // have touched the row since that read, and its note is the truth:
            // overwriting it here would erase the record that a side effect had
            // begun. Zero rows updated, skip quietly.
            var recovering = $"{RecoveringNotePrefix} (boot {BootId:N} at {clock.GetUtcNow().UtcDateTime:O}); outcome is uncertain until completion.";
            // Zero rows updated means the note or status changed after the sweep read it. The row
            // is left untouched and counts as not repaired.
            var claimed = await db.DeferredEvents
                .Where(e => e.TenantId == tenantId && e.Id == id
                            && e.Status == "Failed" && e.LastError == observedNote)
                .ExecuteUpdateAsync(s => s.SetProperty(e => e.LastError, recovering), ct);
            if (claimed == 0)
            {
                return false;
            }

            var row = await db.DeferredEvents.AsNoTracking().FirstAsync(e => e.Id == id, ct);

            var review = new List<string>();
            var rerun = new List<string>();
            string? failure = null;
            // For example, a row created 1 h 50 m ago is recent, and one created 2 h 10 m ago is
            // not. Age counts from CreatedAt, not from the claim.
            var recent = clock.GetUtcNow().UtcDateTime - row.CreatedAt <= RecentReplayWindow;

            // Unknown kinds always go to review, and so does an old ReceiptIssuance. The other
            // replayable kinds re-run at any age.
            if (!ReplayableKinds.Contains(row.Kind)
                || (row.Kind == "ReceiptIssuance" && !recent))
            {
                review.Add(row.Kind);
            }
            else
            {
                // Deserialize is outside the inner try. If it throws, the outer catch returns
                // false and the row keeps the recovering note.
                var payload = DeferredEventCodec.Deserialize(row.Kind, row.PayloadVersion, row.PayloadJson);
                var handler = claimScope.ServiceProvider.GetServices<IDeferredEventHandler>()
                    .FirstOrDefault(h => h.Kind == row.Kind);
                if (handler is null || payload.Scope.TenantId != row.TenantId)
                {
                    review.Add(row.Kind);
                }
                else
                {
                    using var scope = scopes.CreateScope();
                    var payloadScope = payload.Scope;
                    scope.ServiceProvider.GetRequiredService<DeferredDispatchContext>().EventId = row.Id;
                    var tenantService = scope.ServiceProvider.GetRequiredService<ICurrentTenantService>();
                    tenantService.SetTenant(
                        payloadScope.TenantId,
                        payloadScope.UserId,
                        payloadScope.BranchId == Guid.Empty ? null : payloadScope.BranchId,
                        BackgroundPermissions,
                        payloadScope.TerminalId);

                    var rules = scope.ServiceProvider.GetRequiredService<RuleReplay>();
                    // These flags tell the handler's rule pass it is a replay. The handler then
                    // reports into NeedsReview and Rerun, which are read below even when it threw.
                    rules.Active = true;
                    rules.Recent = recent;
                    try
                    {
                        await handler.HandleAsync(payload, scope.ServiceProvider, ct);
                    }
                    catch (Exception exh) when (exh is not OperationCanceledException)
                    {
                        // A handler throwing here must not erase the review and re-run
                        // knowledge: recovery degrades to review, it never goes silent.
                        failure = exh.GetType().Name + ": " + exh.Message.Replace("; ", ", ");
                        logger.LogError(exh,
                            "Restart recovery of deferred event {RowId} ({Kind}) failed",
                            id, row.Kind);
                    }

                    // These are collected after the catch, so a throwing handler still contributes
                    // whatever it recorded before failing.
                    review.AddRange(rules.NeedsReview);
                    rerun.AddRange(rules.Rerun);
                }
            }

            // Reached only when the handler did not throw and nothing asked for review. The row is
            // then treated like a normal completion.
            if (failure is null && review.Count == 0)
            {
                // Back on the rails of the happy path: nothing to review, the
                // reactions it lost have now converged.
                await db.DeferredEvents
                    .Where(e => e.TenantId == tenantId && e.Id == id)
                    .ExecuteUpdateAsync(s => s.SetProperty(e => e.Status, "Done")
                                              .SetProperty(e => e.LastError, (string?)null)
                                              .SetProperty(e => e.DoneAt, clock.GetUtcNow().UtcDateTime), ct);
                logger.LogWarning(
                    "Deferred event {RowId} ({Kind}) for ticket {TicketId} was interrupted by a restart and has been recovered: {Rerun}",
                    id, row.Kind, row.TicketId, rerun.Count == 0 ? "nothing to redo" : string.Join("; ", rerun));
                return true;
            }

            // Example: "Needs review after a restart: failed: IOException: x; TicketVoided |
            // re-run: r1". The null failure entry is dropped, not printed.
            var note = $"{NeedsReviewNotePrefix}: "
                       + string.Join("; ", new[] { failure == null ? null : "failed: " + failure }
                           .Concat(review).Where(x => x != null));
            if (rerun.Count > 0)
            {
                note += " | re-run: " + string.Join("; ", rerun);
            }

            // Keeps the note to 1000 characters, the same bound MarkFailedAsync applies.
            if (note.Length > 1000)
            {
                note = note[..1000];
            }

            // Status stays Failed; only the note changes. That note no longer starts with
            // ClaimNotePrefix, so later sweeps skip the row.
            await db.DeferredEvents
                .Where(e => e.TenantId == tenantId && e.Id == id)
                .ExecuteUpdateAsync(s => s.SetProperty(e => e.LastError, note), ct);
            logger.LogWarning(
                "Deferred event {RowId} ({Kind}) for ticket {TicketId} was interrupted by a restart; {Note}",
                id, row.Kind, row.TicketId, note);
            // The audit row alone does not say the bell will ring: be explicit.
            await RingNeedsReviewAsync(db, row, ct);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "Deferred event {RowId} could not be recovered after a restart", id);
            return false;
        }
    }

    private async Task RingNeedsReviewAsync(ITenantDbContext db, DeferredEvent row, CancellationToken ct)
    {
        try
        {
            // Rows without a ticket, or whose ticket is not found, get an empty number.
            var number = row.TicketId is { } ticketId
                ? await db.Tickets.AsNoTracking().Where(t => t.Id == ticketId).Select(t => t.DisplayNumber).FirstOrDefaultAsync(ct) ?? string.Empty
                : string.Empty;
            // The number is resolved when a person opens the notification, not
            // baked in for whoever's locale was active here.
            var message = Notifications.LocalizedNotification.Encode("workflowNeedsReview", new Dictionary<string, object?>
            {
                ["number"] = number,
                ["ticketId"] = row.TicketId,
            });
            foreach (var manager in await Printing.PrintJobDeadAlerts.ManagersAsync(db, row.TenantId, ct))
            {
                db.Notifications.Add(Domain.Common.Entities.Notification.Create(
                    row.TenantId, manager, message, "warning", "automation"));
            }

            // One save covers the notifications for every manager. If it fails, none are written,
            // and only a warning is logged.
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Could not ring the review bell for deferred event {RowId}", row.Id);
        }
    }

    private async Task MarkFailedAsync(ITenantDbContext db, Guid id, Exception error, CancellationToken ct)
    {
        // Keeps the stored error to 1000 characters.
        var message = error.GetType().Name + ": " + error.Message;
        if (message.Length > 1000)
        {
            message = message[..1000];
        }

        try
        {
            // A failure to write the status is logged, not thrown, so the caller's flow goes on.
            await db.DeferredEvents
                .Where(e => e.Id == id)
                .ExecuteUpdateAsync(s => s.SetProperty(e => e.Status, "Failed")
                                          .SetProperty(e => e.LastError, message), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "Could not mark deferred event {RowId} Failed", id);
        }
    }
}
