using System.Text.Json;
using System.Text.Json.Nodes;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Notifications;
using Alnerio.Application.Printing.Routing;
using Alnerio.Application.Printing.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Domain.Printing.Issuance;
using Alnerio.Devices.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Printing.Issuance;

// Reconciles a DeliveryState="Unknown" issuance.  Only the receiver terminal may
// recover (allowBranchWideReprint=0): the terminal has the failed job's payload, the issuing
// kitchen deliberately does not (it strips the copy at the boundary).
//
// Safety hinges on two guards:
//   1. the conditional update — Pending->Unknown for safe failures, ReprintRequested>Unknown
//      for the confirmed cancel (exactly one winner);
//   2. the job state machine — a delivered job (Completed) can never be rewritten, so a
//      "reprint" one already paid for is the same job, not a duplicate.
//
// Recovery chains off the unwound row's Id.  The chain enumeration filters
// SupersededAt.HasValue is false and joins ReceiptIssuances on the generation ledger,
// so a sibling recovery is never swept and the chain never forks.
public class ReceiptRecovery
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly IUserNotificationService _notifications;
    private readonly ILogger<ReceiptRecovery> _logger;

    public ReceiptRecovery(
        ITenantDbContext db,
        ICurrentTenantService tenant,
        IUserNotificationService notifications,
        ILogger<ReceiptRecovery> logger)
    {
        _db = db;
        _tenant = tenant;
        _notifications = notifications;
        _logger = logger;
    }

    public async Task<ReceiptIssuanceDto> RecoverAsync(
        Guid issuanceId,
        int expectedGeneration,
        string key,
        bool resend,
        bool confirmMayHavePrinted,
        Guid? printerId,
        CancellationToken ct)
    {
        // Each later write re-reads the clock, so this value only stamps writes made before the
        // next re-read.
        var now = DateTime.UtcNow;
        // FirstAsync throws when no row has this Id, so an unknown receipt fails before any key
        // check runs.
        var issuance = await _db.ReceiptIssuances.FirstAsync(i => i.Id == issuanceId, ct);

        // ---- the same request, replayed (network retry) -----------------------
        //
        // A cancel does not answer the key; its result is read from the row.
        if (issuance.LastRecoveryKey == key)
        {
            // A replayed cancel or void returns the stored row unchanged, so a retried request
            // never reruns the reconcile.
            if (issuance.DeliveryState is "ReprintCanceled" or "Voided")
                return await ReceiptIssuanceDto.BuildAsync(issuance, _db, ct);
            // Without a resend, the same key means this reconcile already ran and committed;
            // answering from the row keeps the retry idempotent.
            if (!resend)
                return await ReceiptIssuanceDto.BuildAsync(issuance, _db, ct);
        }

        // ---- the reconcile itself (a resend runs it too) ---------------------
        {
            // Each branch below assigns casualties before leaving the transaction; it is read only
            // by the cancel notice.
            int casualties;
            await using (var tx = await _db.Database.BeginTransactionAsync(ct))
            {
                // The original job lives at the tip of the chain, not at the source
                // (the source may itself be an unwound reprint).
                //
                // SupersededAt is filtered for correctness; DispatchGeneration is only an
                // ordering hint — the tip is the unique live (unsuperseded, non-abandoned)
                // row.  Every recovery joins its job to this issuance and claim_print_job
                // leases a chain's attempt one-at-a-time under an advisory lock, so two
                // live jobs never share an issuance_id.
                var original = await _db.PrintJobs.AsNoTracking()
                    .Where(j => j.IssuanceId == issuance.Id && j.SupersededAt == null)
                    .OrderByDescending(j => j.DispatchGeneration)
                    .FirstOrDefaultAsync(ct);

                // The CONFIRMED-LOSS gate.  A receipt with no job at the wrong terminal (Payload nulled)
                // is a confirmed-printed loss — refuse it, unless the operator says they
                // checked, in which case the notice asks the receiver to stamp the copy.
                if (!confirmMayHavePrinted && (original is null || original.Status != "Completed"))
                {
                    // This only looks for a dead, payload-less job whose error carries the
                    // wrong-terminal prefix. Finding one sends the reprint notice before throwing,
                    // so the notice goes out even though the request is refused.
                    var wrongTerminalJob = await _db.PrintJobs.AsNoTracking()
                        .AnyAsync(j => j.IssuanceId == issuance.Id
                            && j.Status == "Dead"
                            && j.ErrorMessage != null
                            && j.ErrorMessage.StartsWith(PrintErrorPrefix.WrongTerminal),
                            ct);
                    if (wrongTerminalJob)
                    {
                        await _notifications.SendAsync(
                            UserNotificationRules.ReprintContributionRequested(issuance),
                            ct);
                        throw new ConflictException(
                            "UNCONFIRMED_OUTCOME_POSSIBLY_REPRINTED",
                            "This receipt was sent to the wrong terminal and its copy is "
                                + "confirmed, yet still reads Unknown because its template once "
                                + "printed several receipts. If you checked with the job's "
                                + "receiver and its copy did not print, retry with "
                                + "confirm_may_have_printed=true.");
                    }
                }

                // A cancel abandons the WHOLE live chain: an issuance has one recovery state, so
                // superseding only the tip left a stranded sibling dispatchable while the issuance
                // reads Voided — terminal printing from a "voided" receipt.
                //
                // The marker makes a drain BEFORE this commit dispatch nothing it chose:
                // ClaimNext/ClaimDegraded leave superseded jobs as bookkeeping.
                // Live chain members are failed; completed ones are left alone (deleting a
                // printed receipt is not the cancel's job).  NoRecoveryAttempted rows die too
                // — the cancel supersedes recovery, and a draft constraint-coupled sibling is
                // fenced against successor commits.
                if (!resend && confirmMayHavePrinted)
                {
                    // The clock is re-read so the supersede stamp reflects the time inside the
                    // transaction, not the time the request arrived.
                    now = DateTime.UtcNow;
                    await _db.PrintJobs
                        .Where(j => j.IssuanceId == issuance.Id
                            && j.SupersededAt == null
                            && j.Status != "Completed")
                        .ExecuteUpdateAsync(s => s
                            .SetProperty(j => j.SupersededAt, now)
                            .SetProperty(j => j.Status, "Dead")
                            .SetProperty(j => j.ErrorMessage, "SUPERSEDED"), ct);
                }

                // The conditional update the whole recovery hangs on — exactly one
                // concurrent caller wins.
                var cardWasRace = false;
                int updated;
                if (confirmMayHavePrinted)
                {
                    // The cancel accepts either ReprintRequested or Unknown, and the matching
                    // generation makes a stale screen lose rather than void a receipt another
                    // device has moved on.
                    updated = await _db.ReceiptIssuances
                        .Where(i => i.Id == issuanceId
                            && i.DispatchGeneration == expectedGeneration
                            && (i.DeliveryState == IssuanceDelivery.ReprintRequested
                                || i.DeliveryState == IssuanceDelivery.Unknown))
                        .ExecuteUpdateAsync(s => s
                            .SetProperty(i => i.DeliveryState, IssuanceDelivery.Voided)
                            .SetProperty(i => i.ResolvedByUserId, _tenant.UserId)
                            .SetProperty(i => i.DeliveryUpdatedAt, now), ct);
                }
                else if (resend)
                {
                    // Only the superseding caller wins, and only within the window — the guard
                    // mirrors the predicate, so a 0-row race is a conflict by construction.
                    var windowStart = now.AddMinutes(-IssuanceDelivery.ResendWindowMinutes);
                    // The resend only wins while the receipt is Completed and its delivery falls
                    // inside the resend window. For example, with a 10-minute window and now at
                    // 12:00, a delivery at 11:51 passes and one at 11:49 does not.
                    updated = await _db.ReceiptIssuances
                        .Where(i => i.Id == issuanceId
                            && i.DispatchGeneration == expectedGeneration
                            && i.DeliveryState == IssuanceDelivery.Completed
                            && i.DeliveryUpdatedAt != null
                            && i.DeliveryUpdatedAt > windowStart)
                        .ExecuteUpdateAsync(s => s
                            .SetProperty(i => i.DeliveryState, "Pending")
                            .SetProperty(i => i.DeliveryUpdatedAt, now), ct);
                }
                else
                {
                    // The plain reconcile only moves a Pending row. The generation check means a
                    // request built from an older view of the receipt updates nothing.
                    updated = await _db.ReceiptIssuances
                        .Where(i => i.Id == issuanceId
                            && i.DispatchGeneration == expectedGeneration
                            && i.DeliveryState == IssuanceDelivery.Pending)
                        .ExecuteUpdateAsync(s => s
                            .SetProperty(i => i.DeliveryState, "Confirmed")
                            .SetProperty(i => i.ResolvedByUserId, _tenant.UserId)
                            .SetProperty(i => i.DeliveryUpdatedAt, now), ct);
                }

                // A single updated row means this caller won the conditional update; any other
                // count means the guard did not match, either because another device moved the
                // generation or state first or because the row was never in the expected state.
                if (updated == 1)
                {
                    casualties = 0;
                }
                else
                {
                    // Lost the conditional — read the winner and recompute the answer.
                    //
                    // A lost guard is a boundary error by construction (surface rule): the
                    // office states are handled HERE and never reach the user as a leaked
                    // transition message. The reconcile screen renders the current receipt and
                    // drops its action list; the error string is belt-and-braces.
                    if (resend)
                    {
                        // A second caller acknowledges without succeeding.
                        var fresh = await _db.ReceiptIssuances.AsNoTracking()
                            .FirstAsync(i => i.Id == issuanceId, ct);
                        // A moved generation or a voided receipt means another device acted, and
                        // that outranks every resend-specific answer below.
                        if (fresh.DispatchGeneration != expectedGeneration
                            || fresh.DeliveryState == IssuanceDelivery.Voided)
                            throw Changed();
                        // A row still Completed means the window or charge guard refused this
                        // caller. cardWasRace picks the message that tells the two causes apart.
                        if (fresh.DeliveryState == IssuanceDelivery.Completed)
                            throw new ConflictException(
                                cardWasRace ? "RESEND_TOGGLE_ERROR" : "RECEIPT_RESEND_EXPIRED",
                                cardWasRace
                                    ? "The card toggle did not complete. Reopen the receipt to see "
                                      + "the current state and retry."
                                    : "The resend window has closed. Ask an office account to print a "
                                      + "contribution copy.");
                        // A resend was already given and completed: the receipt has printed
                        // elsewhere, so a second printer must not be sent an extra copy.
                        if (fresh.LastRecoveryKey != null && fresh.LastRecoveryKey != key)
                            throw new ConflictException("RECEIPT_RESEND_PRINTED",
                                "A resend was already issued for this receipt. Reopen it to see "
                                + "its current state before resending again.");
                        // This checks whether any live, undelivered job remains for this receipt,
                        // which decides whether a resend has anything left to act on.
                        var pending = await _db.PrintJobs.AsNoTracking()
                            .AnyAsync(j => j.IssuanceId == issuanceId
                                && j.SupersededAt == null
                                && j.Status != "Completed", ct);
                        // The refusal applies only when nothing is queued and the card toggle did
                        // not race.
                        if (!pending && !cardWasRace)
                            throw new ConflictException("RESEND_NO_COPY",
                                "There is no receipt in the print queue. Ask an office account to "
                                + "print a contribution copy.");
                        // A successful resend is re-authorized next time; drop the refused
                        // sign-in's token so it cannot answer a later receipt.
                        // Every other resend (a concurrent winner): the reconciler is already dispatching.
                        casualties = 0;
                        // The DTO is built from the row loaded at the start, not from the fresh
                        // read above. On a card race the error text is passed through instead of
                        // thrown.
                        return cardWasRace
                            ? await ReceiptIssuanceDto.BuildAsync(issuance, _db, ct, errorOverride:
                                "The card toggle did not complete. Reopen the receipt to see "
                                + "the current state and retry.")
                            : await ReceiptIssuanceDto.BuildAsync(issuance, _db, ct);
                    }
                    // A lost cancel is always reported as a state change, never as already
                    // printed.
                    if (confirmMayHavePrinted)
                        throw Changed();
                    var current = await _db.ReceiptIssuances.AsNoTracking()
                        .FirstAsync(i => i.Id == issuanceId, ct);
                    if (current.DispatchGeneration != expectedGeneration)
                        throw Changed();
                    // The generation still matches, so the state guard is what failed; the receipt
                    // is taken to have printed.
                    throw AlreadyPrinted();
                }

                // ---- the chain ------------------------------------------------
                //
                // Jobless + confirmed: a CANCEL.  PlanReplacementsAsync builds the chain
                // online, while the issuance is still PENDING — but after this commit the
                // issuance is VOIDED, and void is terminal on every path that could run the
                // builder (TryRecoverAsync, and ClearJoblessOrphanAsync once twelve hours
                // pass). A 500 past this point left a receipt no one may void and a
                // constraint-coupled sibling the drain fenced forever, so the builder runs
                // first. Replan builds no build: it must keep reading Pending, or the drain
                // dispatches - and bills - a receipt the operator already cancelled.
                var replan = original is null && !resend && !confirmMayHavePrinted;
                if (replan && original is null)
                    casualties = 0;
                else
                {
                    var tip = original!;
                    var superseded = await _db.PrintJobs.AsNoTracking()
                        .Where(j => j.IssuanceId == issuance.Id
                            && j.SupersededAt == null
                            && j.Status != "Completed")
                        .Select(j => new JobRow(
                            j.Id, j.PrinterId, j.TemplateId, j.Status, j.DeliveryUncertain,
                            j.AttemptToken, j.InFlightSince, j.SupersededAt,
                            j.CopyNumber, j.Priority))
                        .ToListAsync(ct);

                    // Replacements are stamped with the next generation, which matches the
                    // increment applied to the issuance just before commit. A resend has only
                    // delivered jobs, so it plans its one new copy as the jobless plan does.
                    var replacements = await PlanReplacementsAsync(
                        issuance, superseded, replan || resend,
                        printerId, expectedGeneration + 1, ct);

                    // A Completed tip keeps its status and only gets a SupersededAt stamp, so a
                    // delivered job is never turned into Dead.
                    if (tip.Status == "Completed")
                    {
                        // A delivered job can never be rewritten: supersede WITHOUT
                        // killing, and give the contributor a separate Unknown chain
                        // (no recovery onto its dead printer).
                        //
                        // When the contributor printer is JOBLESS the chain is office-scoped
                        // instead: the department printer supersedes the Pending chain and
                        // serves the copy (Phase 2). Without a job, Unknown is terminal and
                        // the server's only act is acknowledgement.
                        {
                            int swept;
                            now = DateTime.UtcNow;
                            swept = await _db.PrintJobs
                                .Where(j => j.Id == tip.Id)
                                .ExecuteUpdateAsync(s => s
                                    .SetProperty(j => j.SupersededAt, now), ct);
                            // Exactly one row must be swept, because the tip is matched by Id;
                            // zero means another caller already superseded it, and the recovery
                            // backs out as a state change.
                            if (swept != 1) throw Changed();
                            // Only a resend hands the receipt to that Unknown chain; the Voided of a
                            // cancel and the Confirmed of a reconcile stand.
                            if (resend)
                                await _db.ReceiptIssuances
                                    .Where(i => i.Id == issuance.Id)
                                    .ExecuteUpdateAsync(s => s
                                        .SetProperty(i => i.DeliveryState, IssuanceDelivery.Unknown)
                                        .SetProperty(i => i.DeliveryUpdatedAt, now), ct);
                        }
                    }
                    else
                    {
                        // Sweep-before-insert inside the tx (advisory locks aren't re-entrant
                        // within a chain, so the supersede must commit before Added marks
                        // the issuance Pending).
                        var cleared = 0;
                        if (replacements.Count == 0)
                        {
                            // Jobless CANCEL: post-commit the issuance is VOIDED and void is
                            // terminal on every path that could build here. The builder
                            // returned nothing, so fail the recovery LOUDLY rather than
                            // voiding a receipt with no chain to fence — that strands a
                            // constraint-coupled sibling the drain barrier rejects forever.
                            if (replan)
                                throw new ConflictException(
                                    "RECEIPT_CANCEL_NO_CHAIN",
                                    "Cancelling a recovered receipt requires its replacement "
                                    + "chain to be planned before the void can commit. The "
                                    + "cancel was not applied — retry it.");

                            // Jobless reconcile: ClearJoblessOrphanAsync supersedes jobless
                            // RESENDS only, not the original connectivity Unknown from the
                            // receiving phone. Clear it now.
                            cleared = await _db.PrintJobs.AsNoTracking()
                                .Where(j => j.IssuanceId == issuance.Id
                                    && j.SupersededAt == null
                                    && j.Status != "Completed")
                                .ExecuteUpdateAsync(s => s
                                    .SetProperty(j => j.SupersededAt, now)
                                    .SetProperty(j => j.Status, "Dead")
                                    .SetProperty(j => j.ErrorMessage, "SUPERSEDED"), ct);
                        }

                        int swept;
                        now = DateTime.UtcNow;
                        // Every live job left for the receipt is swept here; the rows already
                        // killed above when there were no replacements count with them.
                        swept = cleared + await _db.PrintJobs
                            .Where(j => j.IssuanceId == issuance.Id && j.SupersededAt == null)
                            .ExecuteUpdateAsync(s => s
                                .SetProperty(j => j.SupersededAt, now)
                                .SetProperty(j => j.Status, "Dead")
                                .SetProperty(j => j.ErrorMessage, "SUPERSEDED"), ct);
                        // The sweep count must equal the rows read into superseded a moment ago;
                        // any difference means another caller changed the chain in between, so the
                        // whole transaction is abandoned as a state change instead of committing a
                        // partial replacement.
                        if (swept != superseded.Count) throw Changed();

                        // Only added replacements mark the issuance Pending; without any, the state
                        // the conditional update set stands.
                        if (replacements.Count > 0)
                            _db.ReceiptIssuances.Where(i => i.Id == issuance.Id)
                                .ExecuteUpdate(s => s
                                    .SetProperty(i => i.DeliveryState, "Pending")
                                    .SetProperty(i => i.DeliveryUpdatedAt, now));
                    }

                    // The new jobs are written inside the transaction, after the sweep.
                    foreach (var replacement in replacements)
                        _db.PrintJobs.Add(replacement);
                    await _db.SaveChangesAsync(ct);

                    // Casualties counts the undelivered jobs read before the sweep, and it is what
                    // the cancel notice reports.
                    casualties = superseded.Count;
                }
                // The chain advance: this recovery's own unwound job, into History.
                await _db.ReceiptIssuances
                    .Where(i => i.Id == issuanceId)
                    .ExecuteUpdateAsync(s => s
                        .SetProperty(i => i.DispatchGeneration, i => i.DispatchGeneration + 1)
                        .SetProperty(i => i.StateVersion, i => i.StateVersion + 1)
                        .SetProperty(i => i.LastRecoveryKey, key), ct);

                // All supersedes, state changes and the generation and key advance commit
                // together, or none of them do.
                await tx.CommitAsync(ct);
            }

            // Only the confirmed CANCEL is announced — a reconcile is not a defect.
            //
            // A cancel can clear jobs a PRINTER is mid-POST for (Pending/InFlight/ServerWon)
            // — "Marked FAILED" glyphs for work still on the way, then a contradictory
            // "voided" as the in-flight completion lands. When a live chain holds rows
            // awaiting an answer, the copy is "may still print" and the completion
            // wording is suppressed at read time.
            if (!resend && confirmMayHavePrinted)
            {
                // The row loaded at the start missed the bulk updates above, so it is read again.
                await _db.Entry(issuance).ReloadAsync(ct);
                // Voided together with a possible duplicate adds the extra "may have reprinted" sentence;
                // in every other case the outcome stays null.
                var outcome = issuance.DeliveryState == IssuanceDelivery.Voided
                    && issuance.DuplicatePossible
                    ? "The guest's signed-in device reported that a contribution copy may "
                        + "have been reprinted."
                    : null;
                await _notifications.SendAsync(
                    UserNotificationRules.DeliveryReconciled(issuance, casualties, outcome), ct);
                _logger.LogInformation(
                    "Receipt {IssuanceId} reconciled via {Key}; {Casualties} queued copies.",
                    issuance.Id, key, casualties);
            }
        }

        return await ReceiptIssuanceDto.BuildAsync(issuance, _db, ct);
    }

    // ---------------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------------

    private async Task<List<PrintJob>> PlanReplacementsAsync(
        ReceiptIssuance issuance, List<JobRow> superseded, bool planJobless,
        Guid? printerId, int generation, CancellationToken ct)
    {
        // Rebuild the payload from the receipt's own snapshot (or its source's) instead of
        // re-adapting the live receipt; a replacement never opens the cash drawer.
        var source = issuance.Snapshot is not null
            ? SnapshotCodec.Decode(issuance.Snapshot, issuance.SnapshotEncoding, issuance.SnapshotBytes)
            : await SourceSnapshotAsync(issuance, ct);
        // The snapshot must parse as a JSON object; this method never plans from a non-object
        // payload.
        var root = JsonNode.Parse(source)!.AsObject();
        // Forcing opensDrawer to false keeps a replacement from opening the cash drawer, whatever
        // the stored copy said.
        var payload = root is not null ? SetFalseDrawer(root) : source;

        // Replacements carry the branch's current logo.
        var logoUrl = (await ReceiptBranding.LoadAsync(_db, issuance.TenantId, issuance.BranchId, ct))
            .LogoUrl;
        // The logo is applied after the drawer flag, so every replacement carries the branch's
        // logo at recovery time rather than the one it first printed with.
        payload = IssuancePayload.WithLogo(payload, logoUrl);

        async Task<Printer?> ResolveDefaultAsync() =>
            await ReceiptPrinterResolver.ResolveAsync(
                _db, issuance.TenantId, issuance.BranchId, _tenant.TerminalId, ct);

        Printer? target;
        // An explicit printer must be active and in the receipt's branch, or the whole recovery
        // fails with INVALID_PRINTER.
        if (printerId is { } pid)
        {
            target = await _db.Printers.AsNoTracking()
                .FirstOrDefaultAsync(p => p.Id == pid && p.IsActive
                    && p.BranchId == issuance.BranchId, ct)
                ?? throw new DomainException("INVALID_PRINTER",
                    "That printer is not an active printer of this branch.");
        }
        else
        {
            target = null;
        }

        var planned = new List<(Printer Printer, Guid? TemplateId, int CopyNumber, int Priority)>();
        // Each undelivered job yields at most one replacement, which keeps its template, copy
        // number and priority.
        foreach (var row in superseded)
        {
            // The explicit target wins; otherwise the row's own printer while it is still
            // active, else the branch's receipt printer. A row with no printer is dropped.
            var printer = target
                ?? await _db.Printers.AsNoTracking()
                    .FirstOrDefaultAsync(p => p.Id == row.PrinterId && p.IsActive, ct)
                ?? await ResolveDefaultAsync();
            // A row with no usable printer is dropped silently, so the plan can hold fewer jobs
            // than were superseded.
            if (printer is not null)
                planned.Add((printer, row.TemplateId, row.CopyNumber, row.Priority));
        }

        // The "always recoverable" path: a receipt with no job (its one-shot never
        // entered the queue), CONFIRMED lost. Plans a single copy with the receipt's
        // template, or the tenant's default receipt template.
        if (superseded.Count == 0 && planJobless)
        {
            // The jobless plan has no job printer to reuse, so it falls back straight to the
            // branch default.
            var printer = target ?? await ResolveDefaultAsync();

            // The receipt's own template comes first; otherwise the tenant's active receipt
            // templates are ordered with the default first. The result can still be null when none
            // exists.
            var templateId = issuance.TemplateId
                ?? await _db.PrintTemplates.AsNoTracking()
                    .Where(t => t.TenantId == issuance.TenantId
                        && t.TemplateType == "Receipt"
                        && t.IsActive)
                    .OrderByDescending(t => t.IsDefault)
                    .Select(t => (Guid?)t.Id)
                    .FirstOrDefaultAsync(ct);

            // With no printer available, the plan stays empty; the caller then either refuses the
            // cancel or clears the chain.
            if (printer is not null)
                planned.Add((printer, templateId, 1, 0));
        }

        // Every replacement shares the same payload and generation, starts Queued, and is tied to
        // this issuance, so later chain queries pick it up.
        return planned
            .Select(p => PrintJob.Create(
                issuance.TenantId,
                issuance.BranchId,
                printerId: p.Printer.Id,
                templateId: p.TemplateId,
                ticketId: issuance.TicketId,
                terminalId: DeviceHostIds.ForPrinter(p.Printer.HostId),
                status: "Queued",
                dataJson: payload,
                priority: p.Priority,
                createdByUserId: _tenant.UserId,
                originTerminalId: _tenant.TerminalId,
                documentId: issuance.DocumentId,
                copyNumber: p.CopyNumber,
                issuanceId: issuance.Id,
                dispatchGeneration: generation))
            .ToList();
    }

    // The payload of the source issuance, used when the receipt carries no snapshot
    // of its own.
    private async Task<string> SourceSnapshotAsync(ReceiptIssuance issuance, CancellationToken ct)
    {
        // A receipt with neither a snapshot nor a source, or whose source kept no snapshot either,
        // is reported as not found.
        var source = issuance.SourceIssuanceId
            ?? throw new DomainException("RECEIPT_ISSUANCE_NOT_FOUND", "That receipt does not exist.");

        var stored = await _db.ReceiptIssuances.AsNoTracking()
            .Where(i => i.Id == source && i.Snapshot != null)
            .Select(i => new { i.Snapshot, i.SnapshotEncoding, i.SnapshotBytes })
            .FirstOrDefaultAsync(ct)
            ?? throw new DomainException("RECEIPT_ISSUANCE_NOT_FOUND", "That receipt does not exist.");

        var snapshot = SnapshotCodec.Decode(stored.Snapshot, stored.SnapshotEncoding, stored.SnapshotBytes);

        // Reprints and duplicates are stamped with their own kind and issue time,
        // recording the original's kind and issue time as the copied one.
        var identity = IssuancePayload.Read(snapshot);
        // A payload without readable identity is returned as-is. Otherwise the copy records the
        // source's kind and issue time as CopyOf, and takes this issuance's kind and creation time
        // as its own.
        return identity is null
            ? snapshot
            : IssuancePayload.Stamp(snapshot, identity with
            {
                Kind = issuance.Kind,
                CopyOfKind = identity.Kind,
                CopyOfIssuedAt = identity.IssuedAt,
                IssuedAt = issuance.CreatedAt,
            });
    }

    private static string SetFalseDrawer(JsonObject root)
    {
        // The key is overwritten or added, so a payload without the flag also ends up with
        // opensDrawer set to false.
        root["opensDrawer"] = false;
        return root.ToJsonString();
    }

    private static ConflictException Changed() =>
        new("RECEIPT_RECOVERY_CHANGED", "The receipt's state changed on another device. Check its current state.");

    private static ConflictException AlreadyPrinted() =>
        new("RECEIPT_ALREADY_PRINTED", "This receipt printed. Print a copy if you need one.");

    /// <summary>
    /// Projection of a live job taken before the sweep; PlanReplacementsAsync uses the printer,
    /// template, copy number and priority.
    /// </summary>
    private sealed record JobRow(
        Guid Id,
        Guid PrinterId,
        Guid? TemplateId,
        string Status,
        bool DeliveryUncertain,
        Guid? AttemptToken,
        DateTime? InFlightSince,
        DateTime? SupersededAt,
        int CopyNumber,
        int Priority);
}
