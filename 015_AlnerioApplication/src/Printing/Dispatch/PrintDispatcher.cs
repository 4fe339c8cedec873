using System.Linq.Expressions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Devices.Services;
using Alnerio.Application.Notifications;
using Alnerio.Application.Printing.Issuance;
using Alnerio.Devices.Abstractions;
using Alnerio.Domain.Common.Entities;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Printing.Core;
using Alnerio.Printing.Core.Models;
using Alnerio.Printing.Transport;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Printing.Dispatch;

public static partial class PrintDispatcher
{
    public const int BatchSize = 10;

    public const string MayHavePrintedPrefix = "MAY_HAVE_PRINTED";

    public const string StuckSource = "printing";

    /// <summary>The host call timeout used when the caller gives none.</summary>
    public static readonly TimeSpan DefaultHostCallTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Recomputes one issuance's delivery and notes the issuance as changed when
    /// it moved.</summary>
    private static async Task Recompute(ITenantDbContext db, Guid issuanceId, ILogger logger,
        CancellationToken ct, HashSet<Guid> changed)
    {
        if (await IssuanceDelivery.RecomputeAsync(db, issuanceId, logger, ct)) changed.Add(issuanceId);
    }

    /// <summary>Sends one batch through a live device host (spec 02 §6.3 / §8.5) — the
    /// embedded host in-process, a terminal host over its secure connection — and
    /// records the outcome exactly once per attempt.
    ///
    /// A host that cannot be confirmed is never a failure of the job: a terminal dropped
    /// off mid-call may have printed, and the next dispatch would print the receipt twice.
    /// Its jobs stay <c>queued</c> with <c>delivery_uncertain</c> set (spec 02 §6.3.4); an
    /// idle host with no due jobs is never contacted.</summary>
    public static async Task<DispatchSummary> DispatchOnceAsync(
        ITenantDbContext db,
        PrintJobProcessor processor,
        IDeviceHostRegistry hosts,
        ILogger logger,
        CancellationToken ct,
        TimeSpan? hostCallTimeout = null,
        PrintDispatchBackoff? backoff = null,
        EmbeddedPrintGuard? embedded = null,
        TillUsersLookup? tillUsers = null,
        RemoteLateVerdicts? lateVerdicts = null,
        IUserNotificationService? livePush = null)
    {
        var timeout = hostCallTimeout ?? DefaultHostCallTimeout;
        embedded ??= new EmbeddedPrintGuard(null, null);

        // Issuances whose delivery moved during this pass are pushed live afterwards,
        // whatever the pass's outcome.
        var changed = new HashSet<Guid>();
        try { return await DispatchCoreAsync(db, processor, hosts, logger, ct, timeout, backoff, embedded, tillUsers, lateVerdicts, changed); }
        finally { await ReceiptLiveChanges.PushAsync(db, livePush, changed, logger, CancellationToken.None); }
    }

    private static async Task<DispatchSummary> DispatchCoreAsync(
        ITenantDbContext db,
        PrintJobProcessor processor,
        IDeviceHostRegistry hosts,
        ILogger logger,
        CancellationToken ct,
        TimeSpan timeout,
        PrintDispatchBackoff? backoff,
        EmbeddedPrintGuard embedded,
        TillUsersLookup? tillUsers,
        RemoteLateVerdicts? lateVerdicts,
        HashSet<Guid> changed)
    {
        var printed = 0;
        var failed = 0;

        // Jobs of a printer switched off between two receipts are dead-lettered rather
        // than left to die one by one with some wrong reason burned into error_message.
        // Their alerts ring and their issuances are recomputed here.
        var switchedOff = await DeadLetterSwitchedOffAsync(db, logger, ct);
        await PrintJobDeadAlerts.RingAsync(db, switchedOff, tillUsers, logger, ct);
        changed.UnionWith(await IssuanceDelivery.RecomputeForJobsAsync(db, switchedOff, logger, ct));
        failed += switchedOff.Count;

        // Attempts left in flight past the call timeout are reconciled, and their
        // issuances recomputed.
        foreach (var issuance in await JobAttempts.ReconcileAsync(db, timeout, DateTime.UtcNow, ct))
            await Recompute(db, issuance, logger, ct, changed);

        // Verdicts the embedded host reached only after its deadline may already have
        // held the attempt as uncertain; a job that printed is corrected, one that did
        // not is released for its retry.
        await ResolveServerVerdictsAsync(db, embedded, issuance => Recompute(db, issuance, logger, ct, changed), ct);

        // …and the same for a terminal's host, whose verdict arrives by its own
        // connection.
        if (lateVerdicts is not null)
            await ResolveRemoteVerdictsAsync(
                db, lateVerdicts, issuance => Recompute(db, issuance, logger, ct, changed), changed, logger, ct);

        // With a backoff in place, a busy printer's backlog may be moved to a sibling
        // before picking what to dispatch.
        if (backoff is not null)
            await PrintFallbackMover.MoveAsync(db, hosts, backoff, logger, ct);

        // A stuck printer is held for this batch; its jobs stay queued and undamaged,
        // and dispatch moves on to every printer with nothing in its way (spec 08 §1.2).
        var held = backoff?.HeldPrinters() ?? [];

        // Only the batch is materialised; what this instance may not claim is counted
        // as waiting.
        var pending = await ClaimFairBatchAsync(db, hosts, held, ct);
        var waiting = await WaitingQuery(db, hosts).CountAsync(ct);

        // A held printer's pending jobs are counted as waiting too.
        if (held.Count > 0) waiting += await HeldQuery(db, hosts, held).CountAsync(ct);

        // A host that stopped answering in this pass must not be called again until the
        // next one: a terminal with several jobs would otherwise be timed out once per
        // job, each wait comfortably longer than its deadline. Everything addressed to
        // one printer is skipped together.
        var skippedHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var skippedPrinters = new HashSet<Guid>();

        foreach (var job in pending)
        {
            try
            {
                // A job whose printer no longer exists is failed like any other attempt;
                // one that dies rings its alert.
                if (job.Printer is null)
                {
                    if ((await PrintJobRetries.MarkFailedAsync(db, job.Id, job.RetryCount, "Printer not found", ct)) == "Dead")
                        await PrintJobDeadAlerts.RingAsync(db, [job.Id], tillUsers, logger, ct);
                    if (job.IssuanceId is { } orphanIssuance) await Recompute(db, orphanIssuance, logger, ct, changed);
                    failed++;
                    continue;
                }

                var hostId = DeviceHostIds.ForPrinter(job.Printer.HostId);
                if (skippedHosts.Contains(hostId) || skippedPrinters.Contains(job.Printer.Id))
                {
                    waiting++;
                    continue;
                }

                var host = hosts.Get(hostId);
                if (host is null)
                {
                    // No host serving this printer is connected here: the job stays
                    // queued and untouched for it.
                    waiting++;
                    continue;
                }

                // The drawer is kicked only on a job's first, unmoved hand-off to a printer that
                // has one, and only when the job itself asks; a retry or a job moved from another
                // printer never opens it again, so a resend cannot pop the drawer a second time.
                var kick = job.Printer.HasCashDrawer && job.MovedFromPrinterId is null
                           && job.DrawerKickSentAt is null && job.RetryCount == 0 && OpensDrawer(job);
                var attempt = await JobAttempts.HandOffAsync(db, job, kick, DateTime.UtcNow, ct);
                // A null attempt means the hand-off did not take this claim; the job is neither
                // counted as failed nor as waiting.
                if (attempt is null) continue;         // another sweep owns this claim

                // The kick recorded on the attempt is passed through rather than recomputed, so
                // the payload sent matches what the attempt was handed off with.
                var jobData = ToJobData(job, kick: attempt.Kick);
                string? code = null;
                var onServer = string.Equals(hostId, "server", StringComparison.OrdinalIgnoreCase);

                // The embedded host is told whether this attempt spends the job's last
                // retry.
                var last = job.RetryCount + 1 >= 3;

                PrintResult result;
                try
                {
                    if (onServer)
                    {
                        (result, code) = await embedded.RunAsync(
                            job.Printer.Id, job.Id,
                            () => processor.ProcessJobAsync(jobData), timeout, ct, last);
                    }
                    else
                    {
                        (result, code) = await ExecuteRemoteAsync(host, job.Printer, jobData, processor, timeout, attempt.Token, ct);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw; // shutdown, not a job failure
                }
                catch (Exception ex)
                {
                    result = new PrintResult(false, ex.Message);
                }

                // The host was reached and can no longer say what the printer did — a
                // terminal dropped off mid-call (HOST_DISCONNECTED) or stopped answering
                // inside the deadline (HOST_TIMEOUT). Either way it may have printed, and
                // the next dispatch would print the receipt twice.
                if (code is "HOST_DISCONNECTED" or "HOST_TIMEOUT")
                {
                    // The embedded host is skipped per printer, since it serves every server
                    // printer in-process; a remote host is skipped as a whole, because every
                    // printer behind it shares the one connection that stopped answering.
                    if (onServer) skippedPrinters.Add(job.Printer.Id);
                    else skippedHosts.Add(hostId);

                    // The attempt is recorded as uncertain rather than failed, so PendingQuery,
                    // which excludes DeliveryUncertain, never picks the job up again for an
                    // automatic resend.
                    await JobAttempts.UncertainAsync(db, attempt, UncertainMessage(code, result.ErrorMessage), ct);

                    // A remote host that timed out may still answer; its late verdict is
                    // expected on its own connection.
                    if (!onServer && code == "HOST_TIMEOUT")
                        lateVerdicts?.Expect(job.Id, attempt.Token);

                    if (job.IssuanceId is { } uncertainIssuance) await Recompute(db, uncertainIssuance, logger, ct, changed);
                    failed++;
                    logger.LogWarning(
                        "Print job {JobId} reached host {HostId} and got no definitive answer ({Code}); it may have printed, so it is held for the cashier and never resent automatically",
                        job.Id, hostId, code);
                    continue;
                }

                // The host is busy: the attempt is handed back, and the printer is
                // skipped for the rest of this batch while every other printer still runs.
                if (code == "HOST_BUSY")
                {
                    await JobAttempts.BusyAsync(db, attempt, ct);
                    skippedPrinters.Add(job.Printer.Id);

                    // Without a backoff there is nothing to hold or expire, so the job simply
                    // counts as waiting.
                    if (backoff is null)
                    {
                        waiting++;
                        continue;
                    }

                    backoff.Hold(job.Printer.Id);

                    // A printer held past the stuck age dead-letters its never-sent
                    // backlog; the job in hand counts as waiting unless it was among them.
                    var expired = await ExpireStuckBacklogAsync(db, job.Printer, backoff, logger, ct);
                    await PrintJobDeadAlerts.RingAsync(db, expired, tillUsers, logger, ct);
                    changed.UnionWith(await IssuanceDelivery.RecomputeForJobsAsync(db, expired, logger, ct));
                    failed += expired.Count;
                    // The job in hand is still queued unless the expiry just dead-lettered it, in
                    // which case it is already counted in failed.
                    if (!expired.Contains(job.Id)) waiting++;

                    if (backoff.ShouldAlert(job.Printer.Id))
                        await RaiseStuckAlertAsync(db, job.Printer, backoff.Options, logger, ct);

                    logger.LogInformation(
                        "Printer {PrinterId} on host {HostId} is busy ({Detail}); job {JobId} stays queued",
                        job.Printer.Id, hostId, result.ErrorMessage, job.Id);
                    continue;
                }

                // The printer answered: whatever it was, it is not stuck any more.
                backoff?.Release(job.Printer.Id);

                if (result.Success)
                {
                    // Completing the last receipt of an issuance recomputes its delivery,
                    // which may raise notifications; the win and those rows commit
                    // together so no cashier is alerted for a success that rolled back
                    // (spec 02 §6.4.3).
                    var tx = job.IssuanceId is not null && db.Database.CurrentTransaction is null
                        ? await db.Database.BeginTransactionAsync(ct) : null;

                    try
                    {
                        // A false result means the attempt was no longer current, for example
                        // after it was reconciled as uncertain, so this success may duplicate one
                        // already counted.
                        if (await JobAttempts.SucceededAsync(db, attempt, DateTime.UtcNow, ct))
                        {
                            printed++;
                            if (job.IssuanceId is { } doneIssuance) await Recompute(db, doneIssuance, logger, ct, changed);
                            logger.LogInformation("Print job {JobId} completed on host {HostId}", job.Id, hostId);
                        }
                        else
                        {
                            // A success for an attempt no longer current: the issuance is
                            // marked as possibly printed twice.
                            if (job.IssuanceId is { } lateIssuance)
                            {
                                if (await IssuanceDelivery.MarkDuplicatePossibleAsync(db, lateIssuance, ct) > 0)
                                    changed.Add(lateIssuance);

                                logger.LogWarning(
                                    "Print job {JobId} reported success for a stale attempt; its receipt may have printed twice",
                                    job.Id);
                            }
                        }

                        if (tx is not null) await tx.CommitAsync(ct);
                    }
                    finally
                    {
                        if (tx is not null) await tx.DisposeAsync();
                    }
                }
                else if (await JobAttempts.EndAttemptAsync(db, attempt, ct))
                {
                    var status = await PrintJobRetries.MarkFailedAsync(db, job.Id, job.RetryCount, result.ErrorMessage, ct);
                    if (status == "Dead") await PrintJobDeadAlerts.RingAsync(db, [job.Id], tillUsers, logger, ct);
                    failed++;
                    logger.LogWarning("Print job {JobId} failed on host {HostId} ({Status}): {Error}", job.Id, hostId, status, result.ErrorMessage);
                }
                else
                {
                    // A stale, fenced attempt's answer is discarded; a bare log entry is
                    // the only trace the result leaves.
                    logger.LogInformation("A failure for a stale attempt of print job {JobId} was dropped", job.Id);
                }

                // Whatever the outcome, the issuance's delivery is recomputed once more.
                if (job.IssuanceId is { } issuanceId) await Recompute(db, issuanceId, logger, ct, changed);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Could not record the outcome of print job {JobId}", job.Id);
            }
        }

        // pending.Count is the batch size claimed, not the sum of the other three counts.
        return new DispatchSummary(printed, failed, waiting, pending.Count);
    }

    /// <summary>The pending jobs this instance may not claim — the negation of the
    /// claimable filter over the hosts registered here; the summary counts them as
    /// waiting.</summary>
    public static IQueryable<PrintJob> WaitingQuery(
        ITenantDbContext db, IDeviceHostRegistry hosts)
    {
        var (registered, serverRegistered) = RegisteredHosts(hosts);

        var claimable = Claimable(registered, serverRegistered);
        // The claimable predicate is negated as an expression tree so the count runs in the
        // database; the two queries always partition the pending set between them.
        var notClaimable = Expression.Lambda<Func<PrintJob, bool>>(Expression.Not(claimable.Body), claimable.Parameters);

        return PendingQuery(db).Where(notClaimable);
    }

    /// <summary>The hosts registered with this instance, lower-cased, and whether the
    /// embedded host is among them.</summary>
    private static (string[] Hosts, bool ServerRegistered) RegisteredHosts(IDeviceHostRegistry hosts)
    {
        var registered = hosts.All()
            .Select(h => DeviceHostIds.ForPrinter(h.HostId).ToLowerInvariant())
            .Distinct().ToArray();

        // The comparison with "server" relies on the ids being lower-cased just above.
        return (registered, registered.Contains("server"));
    }

    /// <summary>Dead-letters the pending jobs of switched-off printers and returns the ids
    /// of the jobs that were dead-lettered.</summary>
    private static async Task<List<Guid>> DeadLetterSwitchedOffAsync(
        ITenantDbContext db, ILogger logger, CancellationToken ct)
    {
        var ids = await PendingQuery(db)
            .Where(j => j.Printer != null && !j.Printer.IsActive)
            .Select(j => j.Id)
            .ToListAsync(ct);

        // An empty read returns before any update is sent.
        if (ids.Count == 0) return ids;

        // PRINTER_SWITCHED_OFF rather than a bare generic failure — the operator
        // reads this column, and a turned-off printer is not a driver error
        // (spec 08 §1.5).
        const string reason = "PRINTER_SWITCHED_OFF";

        // The predicate repeats PendingQuery's so a job claimed between the Select above
        // and this update is left to its live attempt rather than dead-lettered out from
        // underneath it (spec 02 §6.3.2).
        var updated = await PendingQuery(db)
            .Where(j => ids.Contains(j.Id) && j.Printer != null && !j.Printer.IsActive)
            .ExecuteUpdateAsync(s => s
                .SetProperty(j => j.Status, "Dead")
                .SetProperty(j => j.ErrorMessage, reason), ct);

        // Zero rows updated means every read job was claimed in between, so none is reported as
        // dead.
        if (updated == 0) return [];

        // Fewer rows changed than were read: only those now dead are reported.
        if (updated < ids.Count)
            ids = await db.PrintJobs.AsNoTracking()
                .Where(j => ids.Contains(j.Id) && j.Status == "Dead")
                .Select(j => j.Id)
                .ToListAsync(ct);

        logger.LogWarning("{Count} queued job(s) of switched-off printers dead-lettered instead of printing", ids.Count);

        return ids;
    }

    /// <summary>Jobs of a printer stuck past <c>StuckJobMaxAge</c> are dead-lettered
    /// rather than left queued: a printer off for a whole shift would otherwise deliver
    /// its backlog late and all at once (spec 08 §1.2).
    ///
    /// Only jobs never handed off (<c>RetryCount == 0</c>) and older than the cutoff are
    /// expired: one already sent may have printed, and receipt printing is not
    /// idempotent.</summary>
    private static async Task<List<Guid>> ExpireStuckBacklogAsync(
        ITenantDbContext db, Printer printer, PrintDispatchBackoff backoff,
        ILogger logger, CancellationToken ct)
    {
        var maxAge = backoff.Options.StuckJobMaxAge;
        // A zero or negative StuckJobMaxAge turns expiry off; otherwise nothing expires until the
        // printer's stuck episode has lasted at least that long.
        if (maxAge <= TimeSpan.Zero || backoff.EpisodeLength(printer.Id) < maxAge) return [];

        // With StuckJobMaxAge at 30 minutes and now at 12:00, only never-sent jobs created before
        // 11:30 expire.
        var cutoff = backoff.UtcNow - maxAge;

        var ids = await PendingQuery(db)
            .Where(j => j.PrinterId == printer.Id && j.CreatedAt < cutoff && j.RetryCount == 0)
            .Select(j => j.Id)
            .ToListAsync(ct);

        if (ids.Count == 0) return ids;

        var reason = PrintJobErrorCodes.With("PRINTER_STUCK", Math.Round(maxAge.TotalMinutes));

        // The update repeats PendingQuery so a job claimed since the read is not dead-lettered
        // under its live attempt; the returned ids may then include a job that was not updated.
        await PendingQuery(db)
            .Where(j => ids.Contains(j.Id))
            .ExecuteUpdateAsync(s => s
                .SetProperty(j => j.Status, "Dead")
                .SetProperty(j => j.ErrorMessage, reason), ct);

        logger.LogWarning(
            "Printer {PrinterId} is stuck: {Count} job(s) older than {Minutes} min dead-lettered instead of printing late",
            printer.Id, ids.Count, maxAge.TotalMinutes);
        return ids;
    }

    /// <summary>Raises the stuck-printer notification for the users whose jobs wait on
    /// the printer and for the tenant's managers.</summary>
    private static async Task RaiseStuckAlertAsync(
        ITenantDbContext db, Printer printer, PrintDispatchOptions options,
        ILogger logger, CancellationToken ct)
    {
        try
        {
            // Jobs with an empty creator are left out, so no notification is addressed to
            // Guid.Empty.
            var createdBy = await PendingQuery(db)
                .Where(j => j.PrinterId == printer.Id && j.CreatedByUserId != Guid.Empty)
                .Select(j => j.CreatedByUserId)
                .Distinct()
                .ToListAsync(ct);

            var recipients = await PrintJobDeadAlerts.ManagersAsync(db, printer.TenantId, ct);

            // The printer's names in both languages, and one to show when only one is
            // read.
            var args = new Dictionary<string, object?>
            {
                ["nameAr"] = printer.DisplayNameAr,
                ["nameEn"] = printer.DisplayNameEn,
                ["printer"] = string.IsNullOrWhiteSpace(printer.DisplayNameAr) ? printer.DisplayNameEn : printer.DisplayNameAr,
                // Floored at one whole minute: a sub-second alert window must not render
                // "busy for over 0 min" and leave the operator nothing to act on.
                ["minutes"] = (int)Math.Max(1, Math.Round(options.StuckAlertAfter.TotalMinutes)),
                ["maxAgeMinutes"] = (int)Math.Round(options.StuckJobMaxAge.TotalMinutes)
            };

            // A printer on another host names that host: a terminal by its name when it
            // has one, otherwise by its host id.
            if (DeviceHostIds.ForPrinter(printer.HostId) != "server")
            {
                // The null-forgiving read holds because the host id here is not the server's,
                // which a null or blank host id resolves to.
                var hostId = printer.HostId!.Trim();
                string? terminalName = null;
                if (DeviceHostIds.IsTerminal(hostId, out var terminalId))
                {
                    terminalName = await db.Terminals.AsNoTracking()
                        .Where(t => t.Id == terminalId).Select(t => t.Name).FirstOrDefaultAsync(ct);
                }
                args["till"] = terminalName ?? hostId;
            }

            var body = LocalizedNotification.Encode("printerStuck", args);

            // Distinct keeps a manager who also created a waiting job from getting the bell twice.
            foreach (var userId in createdBy.Concat(recipients).Distinct())
                db.Notifications.Add(Notification.Create(
                    printer.TenantId, userId, body, "warning", StuckSource));

            await db.SaveChangesAsync(ct);

            logger.LogWarning(
                "Printer {PrinterId} has been busy for over {Minutes} min; the bell was rung", printer.Id, options.StuckAlertAfter.TotalMinutes);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Could not raise the stuck-printer notification for {PrinterId}", printer.Id);
        }
    }

    /// <summary>Settles the embedded host's late verdicts for jobs held as uncertain on
    /// the server host: one that printed is marked completed late, one that did not is
    /// marked failed late, and the issuance is recomputed either way.</summary>
    private static async Task ResolveServerVerdictsAsync(
        ITenantDbContext db, EmbeddedPrintGuard embedded, Func<Guid, Task> recompute, CancellationToken ct)
    {
        // The query matches the embedded host by a null, blank or "server" host id, mirroring what
        // resolves to "server"; at most 100 held jobs are looked at per pass, and the rest wait
        // for the next.
        var snapshots = await db.PrintJobs.AsNoTracking()
            .Where(j => j.DeliveryUncertain && j.SupersededAt == null
                        && (j.Status == "Queued" || j.Status == "Sent")
                        && j.Printer != null
                        && (j.Printer.HostId == null
                            || j.Printer.HostId.Trim() == ""
                            || j.Printer.HostId.Trim().ToLower() == "server"))
            .Select(j => new
            {
                j.Id,
                j.IssuanceId
            })
            .Take(100)
            .ToListAsync(ct);

        foreach (var snapshot in snapshots)
        {
            // A job with no verdict yet stays held as uncertain until one arrives.
            if (!embedded.TryTakeLateVerdict(snapshot.Id, out var printed, out var error))
                continue;

            if (printed)
                await PrintJobRetries.MarkCompletedLateAsync(db, snapshot.Id, ct);
            else
                await PrintJobRetries.MarkFailedLateAsync(db, snapshot.Id, error, ct, null);

            // The late verdict moved the job either way, so its issuance's delivery is
            // recomputed.
            if (snapshot.IssuanceId is { } issuanceId)
                await recompute(issuanceId);
        }
    }

    /// <summary>Settles a terminal host's late verdicts for jobs that still exist: a
    /// printed verdict completes its attempt, or marks the issuance as possibly printed
    /// twice when that attempt is no longer current; any other verdict is marked failed
    /// late.</summary>
    private static async Task ResolveRemoteVerdictsAsync(
        ITenantDbContext db, RemoteLateVerdicts verdicts, Func<Guid, Task> recompute,
        HashSet<Guid> changed, ILogger logger, CancellationToken ct)
    {
        var pending = verdicts.ReadyJobIds();
        if (pending.Count == 0) return;

        // Only verdicts whose job still exists are taken.
        var known = (await db.PrintJobs.AsNoTracking()
            .Where(j => pending.Contains(j.Id))
            .Select(j => j.Id)
            .ToListAsync(ct)).ToHashSet();

        // Verdicts for jobs that no longer exist are not taken here.
        foreach (var verdict in verdicts.TakeReady(known))
        {
            var issuance = await db.PrintJobs.AsNoTracking()
                .Where(j => j.Id == verdict.JobId)
                .Select(j => j.IssuanceId)
                .FirstOrDefaultAsync(ct);

            if (!verdict.Printed)
            {
                // The attempt token fences the late failure onto its own attempt; the issuance is
                // recomputed only when a row actually moved.
                if (await PrintJobRetries.MarkFailedLateAsync(
                        db, verdict.JobId, verdict.Error, ct, verdict.Token) > 0 && issuance is { } failed)
                    await recompute(failed);
                logger.LogInformation(
                    "Print job {JobId}: its till host answered late that it did not print; the hold is released", verdict.JobId);
                continue;
            }

            // Only the job id and token matter for the success check; the attempt is rebuilt with
            // no kick.
            var attempt = new JobAttempt(verdict.JobId, verdict.Token, false, null, null);
            // As on the live path, the late success and the notifications its recompute raises
            // commit together, unless an outer transaction already owns them.
            var tx = issuance is not null && db.Database.CurrentTransaction is null
                ? await db.Database.BeginTransactionAsync(ct) : null;
            try
            {
                if (await JobAttempts.SucceededAsync(db, attempt, DateTime.UtcNow, ct))
                {
                    if (issuance is { } done) await recompute(done);
                    logger.LogInformation(
                        "Print job {JobId}: its till host answered late that it printed; the receipt is marked printed", verdict.JobId);
                }
                else if (issuance is { } lateIssuance)
                {
                    if (await IssuanceDelivery.MarkDuplicatePossibleAsync(db, lateIssuance, ct) > 0)
                        changed.Add(lateIssuance);
                    logger.LogWarning(
                        "Print job {JobId}: a late success for an attempt no longer current; its receipt may have printed twice", verdict.JobId);
                }

                if (tx is not null) await tx.CommitAsync(ct);
            }
            finally
            {
                if (tx is not null) await tx.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// A job with RetryCount 3 or more, an uncertain delivery, a newer replacement or an attempt in
    /// flight is never pending, so none of them is claimed, waited on or dead-lettered here.
    /// </summary>
    private static IQueryable<PrintJob> PendingQuery(ITenantDbContext db)
        => db.PrintJobs.Where(j => (j.Status == "Queued" || j.Status == "Sent")
                                   && j.RetryCount < 3
                                   && !j.DeliveryUncertain
                                   && j.SupersededAt == null
                                   && j.InFlightSince == null);

    /// <summary>The error message of an attempt that may have printed: the prefix and
    /// code, then the detail unless it repeats the code.</summary>
    private static string UncertainMessage(string? code, string? detail)
        => PrintJobErrorCodes.With(MayHavePrintedPrefix, code ?? "HOST_FAILED")
           + (string.IsNullOrWhiteSpace(detail) || (code is not null && detail.StartsWith(code, StringComparison.Ordinal)) ? "" : " — " + detail);

    /// <summary>Sends one job to the printer's own host over its secure connection and
    /// awaits its answer (spec 02 §6.3.4). A host that drops the line mid-call may or may
    /// not have printed — a non-idempotent action (spec 02 §6.3) — so the result is
    /// reported as the uncertainty it is rather than as an IO failure that would queue a
    /// resend.</summary>
    private static async Task<(PrintResult Result, string? ErrorCode)> ExecuteRemoteAsync(
        IDeviceHost host, Printer printer, PrintJobData jobData, PrintJobProcessor processor,
        TimeSpan timeout, Guid attemptToken, CancellationToken ct)
    {
        // The payload is rendered here and rides the call itself.
        DeviceCommand command;
        switch (jobData.PrintMode)
        {
            case PrintMode.Driver:
                var image = await processor.RenderDriverImageAsync(jobData);
                command = new DriverPrintCommand(
                    printer.Id,
                    printer.ConnectionKind,
                    jobData.PrinterName,
                    image.PngBytes,
                    image.PaperWidthMm,
                    jobData.HasCashDrawer);
                break;
            case PrintMode.Raw:
                command = new PrintJobCommand(printer.Id, printer.ConnectionKind, jobData.PrinterName, await processor.RenderEscPosBytesAsync(jobData), false);
                break;
            default:
                var bundle = await processor.RenderFileBundleAsync(jobData);
                command = new FileSaveCommand(
                    printer.Id,
                    printer.ConnectionKind,
                    jobData.PrinterName,
                    bundle.EscPosBytes,
                    bundle.PngBytes,
                    bundle.PaperWidthMm);
                break;
        }

        // The host needs to recognise a redispatch of the same row, and the attempt
        // token is what fences a late reply onto its own attempt (spec 02 §7.2).
        command = command with { JobId = jobData.JobId.ToString("N"), AttemptToken = attemptToken };

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source cancels the call itself at the deadline; WaitAsync also stops
            // waiting if the host ignores its token.
            cts.CancelAfter(timeout);

            var result = await host.ExecuteAsync(command, cts.Token).WaitAsync(timeout, ct);
            if (result.Success) return (new PrintResult(true), null);

            // A host fault of the printing call's own kind surfaces as exactly one
            // of the three: DISCONNECTED / TIMEOUT as the exception paths below,
            // BUSY as the deferred, deliberate hold of spec 02 §6.3.4. Everything
            // else is the job's own reasoned failure.
            var code = result.ErrorCode is "HOST_DISCONNECTED" or "HOST_TIMEOUT" or "HOST_BUSY"
                ? result.ErrorCode : null;

            return (new PrintResult(false, result.ErrorDetail ?? result.ErrorCode ?? "HOST_FAILED"), code);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
        {
            // A 15-second timeout is reported as HOST_TIMEOUT with 15 seconds.
            return (new PrintResult(false, PrintJobErrorCodes.With("HOST_TIMEOUT", Math.Round(timeout.TotalSeconds, 2))), "HOST_TIMEOUT");
        }
        catch (Exception ex)
        {
            // Any other exception is treated as a dropped connection, so the job is held as
            // possibly printed rather than resent.
            return (new PrintResult(false, ex.Message), "HOST_DISCONNECTED");
        }
    }

    public static PrintJobData ToJobData(PrintJob job, bool? kick = null)
    {
        var printer = job.Printer!;
        // A blank connection target falls back to the printer's name.
        var target = !string.IsNullOrWhiteSpace(printer.ConnectionTarget)
            ? printer.ConnectionTarget!
            : printer.Name;

        return new PrintJobData(
            job.Id,
            job.Template?.Content ?? "{}",
            job.DataJson,
            target,
            printer.PaperWidth,
            printer.HasCutter,
            // Only a printer with a cash drawer is told to kick it; the attempt's own
            // kick, when given, wins over the job's intent.
            printer.HasCashDrawer && (kick ?? OpensDrawer(job)),
            printer.PrintMode);
    }

    /// <summary>Whether the job itself asks to open the drawer: a first, unmoved, single
    /// copy that is not high priority and whose payload does not decline it.</summary>
    public static bool OpensDrawer(PrintJob job)
        => job.OpensDrawer
           && job.MovedFromPrinterId is null
           && job.CopyNumber <= 1
           && job.RetryCount == 0
           && job.Priority != 1
           && !PayloadRefusesDrawer(job.DataJson);

    /// <summary>Whether the payload explicitly declines an opening with
    /// <c>"opensDrawer": false</c>; an unparseable payload declines nothing.</summary>
    private static bool PayloadRefusesDrawer(string dataJson)
    {
        // The cheap text check skips parsing for payloads that never mention the key; only a
        // literal false declines, so a missing, true or non-boolean value does not.
        if (string.IsNullOrEmpty(dataJson) || !dataJson.Contains("\"opensDrawer\"", StringComparison.Ordinal))
            return false;

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(dataJson);
            return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("opensDrawer", out var value)
                   && value.ValueKind == System.Text.Json.JsonValueKind.False;
        }
        catch (System.Text.Json.JsonException) { return false; }
    }
}
