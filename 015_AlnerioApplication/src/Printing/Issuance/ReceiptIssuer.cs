/*
 * Issues receipts for a ticket: either records the request for later work when the caller is
 * inside a transaction, or claims it right away on a separate scope. ClaimAsync opens a tenant
 * scope per attempt and runs AttemptAsync, retrying transient save errors with a back-off and
 * resolving unique-index collisions through a readback. AttemptAsync runs the whole pipeline in
 * one transaction: it checks the print switch and loads the document, locks the ticket row,
 * rechecks rule triggers, and settles the sale revision. It then classifies the receipt kind,
 * deduplicates, plans print jobs, builds the stamped payload, enqueues one job per copy, and saves
 * the issuance record. AfterCommitAsync pushes the created jobs and sends the issued notification
 * once the work is committed.
 */
using Alnerio.Application.Common;
using Alnerio.Application.Common.Deferred;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Notifications;
using Alnerio.Application.Printing.Documents;
using Alnerio.Application.Printing.Interfaces;
using Alnerio.Application.Devices.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Domain.Printing.Issuance;
using Alnerio.Domain.Settings.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>The single owner of receipt issuance. Callers — the bootstrap and the public endpoints
/// — are thin adapters over it. <see cref="IssueAsync"/> is the entry point for a caller's own
/// connection: when that connection is inside a transaction the record is stashed and the work
/// runs later on the drain's connection; otherwise it claims on a connection of its own.</summary>
public sealed partial class ReceiptIssuer(
    IServiceScopeFactory scopes,
    ITenantDbContext callerDb,
    DeferredEvents deferred,
    ILogger<ReceiptIssuer> logger)
{
    /// <summary>
    /// Bounds the pending retries in ClaimAsync: attempts 1 and 2 wait and retry, and a third
    /// pending attempt ends as Deferred.
    /// </summary>
    public const int ClaimMaxAttempts = 3;
    /// <summary>
    /// The wildcard permission list granted to every claim scope that NewScope opens.
    /// </summary>
    private static readonly IReadOnlyList<string> ClaimPermissions = ["*"];

    /// <summary>Test seam. Runs inside the claim transaction, after the ticket is read and before
    /// the issuance rows are written. Null in production.</summary>
    internal static Func<Guid, Task>? InsideClaimForTests
    {
        // Reads and writes go through InsideClaimHook, and AttemptAsync reads the hook through
        // Take.
        get => InsideClaimHook.Value;
        set => InsideClaimHook.Value = value;
    }

    /// <summary>
    /// Backing store for InsideClaimForTests, read by AttemptAsync once the ticket has been loaded.
    /// </summary>
    private static readonly TestHook<Func<Guid, Task>> InsideClaimHook = new();

    /// <summary>State of one claim attempt that the caller still reads after it.</summary>
    private sealed class ClaimState
    {
        /// <summary>Whether the claimed issuance was eligible for deduplication.</summary>
        public bool Eligible { get; set; }
    }

    /// <summary>One recorded issuance of the ticket, as the claim reads it.</summary>
    private sealed record IssuedRow(
        Guid Id,
        string Kind,
        string DocumentKey,
        int Revision,
        Guid SaleRevisionId,
        string? DedupKey,
        DateTime CreatedAt,
        bool Reconstructed,
        string Origin);

    /// <summary>Runs or defers one issuance request.</summary>
    public async Task<IssuanceOutcome> IssueAsync(IssuanceRequest request, CancellationToken ct)
    {
        // The check is made on the caller's own context, not on a fresh scope, because only that
        // context shows whether the caller's work is still uncommitted.
        if (callerDb.Database.CurrentTransaction is not null)
        {
            // The payload carries the scope plus every field RequestOf reads back. Intent, copy
            // options, SourceIssuanceId and the confirmation thresholds are not stored, so
            // RequestOf derives the intent again from ReturnId and PaymentId.
            await deferred.WriteAsync(new ReceiptIssuancePayloadV1(
                new DeferredScope(request.TenantId, request.BranchId, request.UserId, request.TerminalId),
                request.TicketId, request.DocumentId, request.BootstrapKey, request.Origin, request.EventType, request.RuleId,
                request.TriggerState, request.TriggerGroupCode, request.TriggerStatusCode, request.TriggerStatusSource,
                request.ReturnId, request.PaymentId), ct);

            // Deferred reports that nothing was claimed or printed yet; the recorded payload
            // stands for the work.
            return new IssuanceOutcome(IssuanceStatus.Deferred);
        }

        // No open transaction on the caller's connection, so the request is handed to
        // ClaimManualAsync right away.
        return await ClaimManualAsync(request, ct);
    }

    /// <summary>
    /// The drain's inverse of the record: rebuilds the request the deferred work re-runs through
    /// <see cref="ClaimManualAsync"/>. The scope comes from the envelope, never the queue row.
    /// </summary>
    public static IssuanceRequest RequestOf(ReceiptIssuancePayloadV1 p) => new(
        p.Scope.TenantId,
        p.Scope.BranchId,
        p.TicketGuid,
        p.Scope.UserId,
        p.Scope.TerminalId,
        p.ReturnId.HasValue ? IssuanceIntent.ReturnSlip : p.PaymentId.HasValue ? IssuanceIntent.RefundSlip : IssuanceIntent.OnDemand,
        p.Origin)
    {
        DocumentId = p.DocumentId,
        BootstrapKey = p.BootstrapKey,
        EventType = p.EventType,
        RuleId = p.RuleId,
        TriggerState = p.TriggerState,
        TriggerGroupCode = p.TriggerGroupCode,
        TriggerStatusCode = p.TriggerStatusCode,
        TriggerStatusSource = p.TriggerStatusSource,
        ReturnId = p.ReturnId,
        PaymentId = p.PaymentId,
    };

    /// <summary>Claims and prints <paramref name="request"/> on a fresh connection. The claim of
    /// the ticket serializes issuance, so the printed document is the recorded one.</summary>
    public async Task<IssuanceOutcome> ClaimAsync(IssuanceRequest request, CancellationToken ct)
    {
        // The loop has no exit condition; each pass ends in a return, a thrown exception, or a
        // delay followed by another attempt.
        for (var attempt = 1;; attempt++)
        {
            // Each attempt gets a new scope and therefore a new context, so a failed save's
            // tracked entities and rolled-back transaction do not leak into the next attempt.
            using var scope = NewScope(request);
            var sp = scope.ServiceProvider;
            var db = sp.GetRequiredService<ITenantDbContext>();
            // State is created outside the try so that anything AttemptAsync records in it is
            // still readable after a pending or collision exception.
            var state = new ClaimState();
            var pending = false;
            Exception? collision = null;
            // Only the exceptions matched below are handled; any other exception from AttemptAsync
            // propagates to the caller.
            try
            {
                return await AttemptAsync(sp, db, request, state, ct);
            }
            catch (Exception ex) when (StartupFailed(ex))
            {
                logger.LogError(ex, "Receipt claim of ticket {TicketId} failed while reading document settings", request.TicketId);

                // Exceptions accepted by StartupFailed end the claim at once as Failed, without
                // retrying.
                return new IssuanceOutcome(IssuanceStatus.Failed);
            }
            catch (ReceiptIssuerPendingException)
            {
                // A transient save error thrown as ReceiptIssuerPendingException; the choice
                // between retrying and deferring is made below.
                pending = true;
            }
            catch (ReceiptIssuanceCollisionException ex)
            {
                // Another request won the duplicate race.
                logger.LogWarning("Receipt claim of ticket {TicketId} raced another writer (attempt {Attempt})", request.TicketId, attempt);
                // The collision is kept so it can be resolved while this attempt's scope and
                // context are still alive.
                collision = ex;
            }

            // The delay index is attempt - 1, so attempt 1 waits ReentrySchedule[0] and attempt 2
            // waits ReentrySchedule[1] before looping.
            if (pending && attempt < ClaimMaxAttempts)
            {
                await Task.Delay(DrainConvention.ReentrySchedule[attempt - 1], ct);
            }
            else if (collision is not null)
            {
                logger.LogWarning(collision, "Receipt claim of ticket {TicketId} lost the duplicate race to a durable issuance", request.TicketId);
                // The readback runs on this attempt's context, before the scope is disposed at the
                // end of the iteration.
                return await ReceiptIssuanceCollisionReadback.ResolveAsync(collision, db, ct);
            }
            else
            {
                // Back-off exhausted: deferred rather than failed, so the document is not lost.
                return new IssuanceOutcome(IssuanceStatus.Deferred);
            }
        }
    }

    /// <summary>Opens a fresh tenant scope and sets the tenant, the actor, the branch and the
    /// terminal from the request.</summary>
    private Microsoft.Extensions.DependencyInjection.IServiceScope NewScope(IssuanceRequest request)
    {
        // The scope comes from the injected factory, not from the caller's scope, so its context
        // and tenant settings are independent of the caller's.
        var scope = scopes.CreateScope();
        // Tenant state must be set before any scoped service reads it, which is why it is set here
        // before AttemptAsync resolves the context and other services.
        var tenants = scope.ServiceProvider.GetRequiredService<ICurrentTenantService>();
        tenants.SetTenant(
            request.TenantId,
            request.UserId,
            request.BranchId == Guid.Empty ? null : request.BranchId,
            ClaimPermissions,
            request.TerminalId);
        // The caller owns the returned scope and disposes it.
        return scope;
    }

    /// <summary>
    /// Runs one claim attempt on the scope's context and returns an outcome for each early stop.
    /// Collisions and transient failures at the final save are thrown as exceptions for ClaimAsync
    /// to handle. Every early return before the baseline is written leaves the transaction
    /// uncommitted, and disposing it rolls back the row lock.
    /// </summary>
    private async Task<IssuanceOutcome> AttemptAsync(
        IServiceProvider sp, ITenantDbContext db, IssuanceRequest request, ClaimState state, CancellationToken ct)
    {
        var registry = sp.GetService<IDeviceHostRegistry>();
        var executor = new PrintDocumentExecutor(db, sp.GetRequiredService<IPrintNotificationService>(), registry, logger);

        var tenantId = request.TenantId;
        // FirstOrDefaultAsync over a bool yields false when the tenant has no Printing flag row,
        // so a missing row disables printing just as an explicit false does.
        if (!await db.FeatureFlags.AsNoTracking()
                .Where(f => f.TenantId == tenantId && f.FeatureName == "Printing")
                .Select(f => f.IsEnabled)
                .FirstOrDefaultAsync(ct))
        {
            // Receipts are printed documents: the print switch gates them like every other job.
            return new IssuanceOutcome(IssuanceStatus.PrintingDisabled)
            {
                Print = PrintDocumentOutcome.Of(PrintDocumentStatus.PrintingDisabled),
            };
        }

        // The document is looked up by DocumentId or BootstrapKey before any transaction is
        // opened.
        var loaded = await executor.LoadDocumentAsync(new PrintDocumentRequest(
            tenantId, request.TicketId, request.UserId, request.TerminalId,
            DocumentId: request.DocumentId, BootstrapKey: request.BootstrapKey), ct);

        if (loaded is null)
        {
            return new IssuanceOutcome(IssuanceStatus.DocumentNotFound)
            {
                Print = PrintDocumentOutcome.Of(PrintDocumentStatus.DocumentNotFound),
            };
        }

        // Only whole-ticket documents are issued as receipts; any other mode returns NotAnIssuance
        // with no Print outcome attached.
        if (loaded.Mode != "WholeTicket")
        {
            return new IssuanceOutcome(IssuanceStatus.NotAnIssuance);
        }

        var documentKey = DocumentKeyOf(loaded);

        // OncePerSale feeds classification, the system-status skip rule and the dedup key below.
        var oncePerSale = loaded.OncePerSale;

        // The issuance start must be recorded before any receipt is claimed.
        if (!await ReceiptIssuanceStart.EnsureAsync(
                db, tenantId, sp.GetRequiredService<TimeProvider>(), ct))
        {
            // A missing start record fails the issuance with a StartNotRecorded problem and an
            // empty job list, before the ticket is locked.
            var receipt = new PrintDocumentOutcome(
                PrintDocumentStatus.Failed,
                loaded.Mode,
                PrintDocumentExecutor.DocumentName(loaded),
                Array.Empty<Alnerio.Domain.Printing.Entities.PrintJob>(),
                [new PrintDocumentProblem(
                    PrintDocumentProblemKind.StartNotRecorded,
                    null,
                    null,
                    "the receipt issuance start is not recorded")]);
            return new IssuanceOutcome(IssuanceStatus.Failed) { Print = receipt };
        }

        // On the Npgsql provider the transaction runs at RepeatableRead; other providers use their
        // default isolation level.
        await using var tx = (db.Database.ProviderName?.Contains("Npgsql", StringComparison.OrdinalIgnoreCase) ?? false)
            ? await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct)
            : await db.Database.BeginTransactionAsync(ct);
        // Set only when the legacy baseline is written, and read by KeepBaselineAsync to decide
        // between commit and rollback.
        var baselineWritten = false;

        // An early answer after the baseline was written still commits the baseline.
        async Task<IssuanceOutcome> KeepBaselineAsync(IssuanceOutcome outcome)
        {
            // Without a baseline there is nothing worth keeping, so the transaction is disposed
            // uncommitted and the ticket lock is released by rollback.
            if (baselineWritten)
            {
                await tx.CommitAsync(ct);
            }

            return outcome;
        }

        // The serialization point: this row's lock orders every issuance of the ticket.
        var locked = await db.Tickets.Where(t => t.Id == request.TicketId && t.TenantId == tenantId)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.State, t => t.State), ct);

        // Zero affected rows means no ticket with this id exists for the tenant. The transaction
        // is rolled back on dispose.
        if (locked == 0)
        {
            return new IssuanceOutcome(IssuanceStatus.TicketNotFound)
            {
                Print = PrintDocumentOutcome.Of(PrintDocumentStatus.TicketNotFound),
            };
        }

        // The ticket is read only after the lock is held, so its state and lines cannot change
        // under this claim. AsNoTracking keeps these reads out of the later SaveChanges.
        var ticket = await db.Tickets
            .AsNoTracking().AsSplitQuery()
            .Include(t => t.OrderLines).ThenInclude(o => o.Modifiers)
            .Include(t => t.OrderLines).ThenInclude(o => o.RecipeCustomizations)
            .Include(t => t.Payments)
            .Include(t => t.Calculations)
            .Include(t => t.EntityLinks)
            .Include(t => t.Tags)
            .FirstAsync(t => t.Id == request.TicketId, ct);

        // Rule-origin requests may have been queued earlier; TriggerHoldsAsync re-evaluates the
        // rule's condition now, and a failed condition ends the attempt with StaleTrigger.
        if (request.Origin == "Rule"
            && !await TriggerHoldsAsync(db, request, ticket, ct))
        {
            logger.LogInformation(
                "Receipt rule for ticket {TicketId} skipped: its trigger {Event} no longer holds", ticket.Id, request.EventType);

            return new IssuanceOutcome(IssuanceStatus.StaleTrigger);
        }

        // A system status change does not print a once-per-sale document by rule.
        if (request.Origin == "Rule" && oncePerSale && request.EventType == "TicketStatusChanged" && request.TriggerStatusSource == "System")
        {
            return new IssuanceOutcome(IssuanceStatus.Skipped);
        }

        // Placed after the lock and ticket read and before any issuance row is written, so a test
        // can act inside the claim's transaction window.
        var inside = InsideClaimHook.Take();
        if (inside is not null)
        {
            await inside(ticket.Id);
        }

        // One timestamp serves the baseline, the revision, the issuance block and the record.
        var now = sp.GetRequiredService<TimeProvider>().GetUtcNow().UtcDateTime;

        // The customer receipt keeps its legacy baseline in the same transaction.
        if (documentKey == "customer-receipt")
        {
            // The baseline goes into the same transaction, so it commits together with the
            // issuance or through KeepBaselineAsync.
            baselineWritten = await LegacyReceipts.EnsureBaselineAsync(
                db, ticket, request.UserId, request.TerminalId, request.Intent, now, ct);
        }

        var projection = SaleProjection.Of(ticket);

        // The newest recorded revision of the sale, or null when the ticket has none.
        var current = await db.SaleRevisions.AsNoTracking()
            .Where(r => r.TicketId == ticket.Id)
            .OrderByDescending(r => r.Revision)
            .FirstOrDefaultAsync(ct);

        // New revisions are fingerprinted with version 1, while the comparison below
        // re-fingerprints with the stored revision's own version.
        var fingerprint = SaleFingerprint.Compute(1, projection);

        // For example, if revision 3 exists and its fingerprint still matches, revision 3 is
        // reused. Otherwise revision 4 is created as Changed, and with no revision at all revision
        // 1 is created as Initial.
        var unchanged = current is not null
            && SaleFingerprint.Compute(current.FingerprintVersion, projection) == current.Fingerprint;

        var newRevision = !unchanged
            ? SaleRevision.Create(
                tenantId,
                ticket.Id,
                (current?.Revision ?? 0) + 1,
                fingerprint,
                1,
                current is null ? "Initial" : "Changed",
                now)
            : null;

        // current is non-null here whenever newRevision is null, because an unchanged result
        // requires a current revision.
        var revision = newRevision ?? current!;

        // All issuance rows of the ticket are loaded across documents and kinds, because explicit
        // copy sources and dedup keys are matched against the full list.
        var issuedRows = await db.ReceiptIssuances.AsNoTracking()
            .Where(i => i.TicketId == ticket.Id)
            .Select(i => new IssuedRow(
                i.Id,
                i.Kind,
                i.DocumentKey,
                i.Revision,
                i.SaleRevisionId,
                i.DedupKey,
                i.CreatedAt,
                i.Reconstructed,
                i.Origin))
            .ToListAsync(ct);

        // The sale's receipts of this document, in issuance order.
        var history = issuedRows
            .Where(i => i.DocumentKey == documentKey && ReceiptIssuanceKinds.IsSaleReceipt(i.Kind))
            .OrderBy(i => i.CreatedAt)
            .ToList();

        // latest is set only when the sale is unchanged: it is the newest receipt of this document
        // issued on the current revision.
        var latest = newRevision is null
            ? history.LastOrDefault(i => i.SaleRevisionId == revision.Id)
            : null;

        // cancellation and settled are facts passed to the classifier, not decisions made here.
        var cancellation = ticket.State == "Voided";
        // An open ticket counts as settled when something was paid and at most 0.01 remains. For
        // example, TotalPaid 20 with RemainingBalance 0.005 is settled.
        var settled = ticket.State is "Paid" or "Closed"
                      || (ticket.State == "Open" && ticket.TotalPaid > 0 && ticket.RemainingBalance <= 0.01m);

        var classification = ReceiptKindClassifier.Classify(new ClassificationFacts(
            request.Intent,
            cancellation,
            settled,
            latest is not null,
            history.Count > 0,
            request.ConfirmUnpaidCorrection,
            oncePerSale));

        // The refusal codes listed below carry extra details; any other code gets null details.
        // Refusals still keep a baseline that was written.
        if (classification.RefusalCode is { } refusal)
        {
            return await KeepBaselineAsync(new IssuanceOutcome(IssuanceStatus.Refused)
            {
                RefusalCode = refusal,
                RefusalDetails = refusal switch
                {
                    "RECEIPT_CONFIRM_UNPAID_CORRECTION" => new { balance = ticket.RemainingBalance },
                    "RECEIPT_NOTHING_TO_CORRECT" => new { issuanceId = latest?.Id, at = latest?.CreatedAt },
                    _ => null,
                },
                ExistingIssuanceId = latest?.Id,
            });
        }

        // With no refusal code, the classifier's Kind is relied on to be set.
        var kind = classification.Kind!;

        IssuedRow? source = null;
        string? copyContent = null;

        var currentRevision = revision;
        var revisionUnchanged = newRevision is null;

        // A copy chooses its source in this order: an explicit SourceIssuanceId, which must be one
        // of the ticket's rows or NotFoundException is thrown; else the newest receipt of this
        // document for a Copy intent; else latest.
        if (kind == "Copy")
        {
            source = request.SourceIssuanceId is { } sid
                ? issuedRows.FirstOrDefault(i => i.Id == sid)
                     ?? throw new NotFoundException(nameof(ReceiptIssuance), sid)
                : request.Intent == IssuanceIntent.Copy
                    ? history.LastOrDefault()
                    : latest;
            // Only the Copy intent may choose the content; every other intent that classifies as a
            // copy prints the current sale.
            copyContent = request.Intent == IssuanceIntent.Copy ? request.CopyContent : "Current";
            // With no source there is no retained body to reprint, so the copy falls back to
            // Current.
            if (source is null)
            {
                copyContent = "Current";
            }

            // A current copy of a receipt whose sale has since changed is refused.
            if (copyContent == "Current" && source is not null && (newRevision is not null || source.SaleRevisionId != currentRevision.Id))
            {
                // Refused when the sale moved to a new revision, or when the source was printed on
                // a different revision than the current one.
                return await KeepBaselineAsync(new IssuanceOutcome(IssuanceStatus.Refused) { RefusalCode = "RECEIPT_SALE_CHANGED" });
            }

            // An as-printed copy adopts its source's revision, and revisionUnchanged stops any new
            // revision from being saved for it.
            if (copyContent == "AsPrinted" && source is not null)
            {
                var sourceRevision = await db.SaleRevisions.AsNoTracking()
                    .FirstAsync(r => r.Id == source.SaleRevisionId, ct);
                currentRevision = sourceRevision;
                revisionUnchanged = true;
            }
        }

        // Recorded before the save so that ClaimAsync can still read it if a collision is thrown.
        state.Eligible = DedupPolicy.DedupEligible(kind, oncePerSale);
        // The key depends on the revision chosen above, so an as-printed copy dedups against its
        // source's revision number.
        var dedupKey = DedupPolicy.DedupKeyOf(kind, oncePerSale, documentKey, currentRevision.Revision);
        // Kinds without a dedup key are never matched against existing rows here.
        var issuedRow = dedupKey is null
            ? null
            : issuedRows.FirstOrDefault(i => i.DedupKey == dedupKey);

        // A match on any of the ticket's rows returns AlreadyIssued with that row's id instead of
        // issuing again.
        if (issuedRow is not null)
        {
            return await KeepBaselineAsync(new IssuanceOutcome(IssuanceStatus.AlreadyIssued) { ExistingIssuanceId = issuedRow.Id });
        }

        // A correction replaces the newest receipt of the sale.
        var restates = kind == "Correction"
            ? history.LastOrDefault()
            : null;

        // A reversal restates the sale's newest receipt.
        IssuedRow? restated = kind is "Return" or "Refund" or "Voided"
            ? history.LastOrDefault()
            : null;

        // The first receipt of a split sale names the ticket it was split from.
        Guid? splitFromIssuanceId = null;
        // Only the first sale receipt of a ticket split from another one looks up the split origin
        // for this document and the parent ticket's display number.
        string? splitFromNumber = null;
        if (ReceiptIssuanceKinds.IsSaleReceipt(kind) && history.Count == 0 && ticket.SplitFromTicketId is { } parent)
        {
            var origin = await db.SplitReceiptOrigins.AsNoTracking()
                .Where(o => o.ChildTicketId == ticket.Id && o.DocumentKey == documentKey)
                .Select(o => o.SourceIssuanceId)
                .FirstOrDefaultAsync(ct);
            splitFromIssuanceId = origin;
            splitFromNumber = await db.Tickets.AsNoTracking()
                .Where(t => t.Id == parent)
                .Select(t => t.DisplayNumber)
                .FirstOrDefaultAsync(ct);
        }

        // Return slips, refund slips and this-till copies print a single copy on the requesting
        // terminal instead of the document's configured targets.
        var copyThisTillOnly = request.Intent is IssuanceIntent.ReturnSlip or IssuanceIntent.RefundSlip
             || (request.Intent == IssuanceIntent.Copy && request.CopyScope == "ThisTill");
        var document = copyThisTillOnly ? PrintDocumentExecutor.OneCopyOnThisTill(loaded) : loaded;
        // Only order lines that pass GatesWholeTicket take part in planning.
        var plan = await new PrintDocumentPlanner(db, registry, logger).PlanAsync(
            document,
            new PrintPlanInput(
                TenantId: tenantId,
                BranchId: ticket.BranchId,
                DepartmentId: ticket.DepartmentId,
                TicketTypeId: ticket.TicketTypeId,
                TerminalId: request.TerminalId,
                Lines: ticket.OrderLines.Where(PrintDocumentPlanner.GatesWholeTicket)
                    .Select(l => new PrintPlanLine(l.Id, l.ProductId))
                    .ToList(),
                TicketId: ticket.Id),
            ct);

        // planned counts copies, not jobs. For example, two jobs of two copies each plan 4 prints.
        var jobs = plan.Jobs;
        var planned = jobs.Sum(j => j.Copies);

        // With ConfirmAboveJobs 3 and 4 planned prints, the attempt stops with NeedsConfirmation
        // and PlannedJobs 4.
        if (request.ConfirmAboveJobs is { } above && planned > above)
        {
            return await KeepBaselineAsync(new IssuanceOutcome(IssuanceStatus.NeedsConfirmation) { PlannedJobs = planned });
        }

        // This check also guarantees that jobs[0] exists when TemplateId is read below.
        if (jobs.Count == 0)
        {
            // No printable template — the row and the revision stand still.
            return await KeepBaselineAsync(new IssuanceOutcome(IssuanceStatus.NothingToPrint)
            {
                Print = new PrintDocumentOutcome(
                    PrintDocumentStatus.Ran,
                    loaded.Mode,
                    PrintDocumentExecutor.DocumentName(loaded),
                    [],
                    plan.Problems),
            });
        }

        // The calendar supplies the IANA zone used when the issuance block is stamped.
        var business = await BusinessCalendar.LoadAsync(db, tenantId, sp.GetRequiredService<TimeProvider>(), ct);

        // The issuance block stamped into the payload, in the business calendar's zone.
        var problemTimeZone = business.IanaZoneId();
        // The block describes this issuance: its kind, its revision and fingerprint, and links to
        // the receipt it replaces or copies.
        var preview = new IssuanceBlock(kind, currentRevision.Revision, now, problemTimeZone,
            currentRevision.Fingerprint, currentRevision.FingerprintVersion)
        {
            ReplacesIssuedAt = restates?.CreatedAt,
            CopyOfIssuedAt = source?.CreatedAt ?? restated?.CreatedAt,
            CopyOfKind = source?.Kind,
            Reconstructed = source?.Reconstructed ?? false,
            SplitFromNumber = splitFromNumber,
            ReferenceNumber = ticket.DisplayNumber,
        };

        // Shared settings for the branch, department and terminal; their branding logo is added to
        // the payload below.
        var shared = await executor.SharedAsync(tenantId, ticket.BranchId, ticket.DepartmentId, request.TerminalId, ct);
        var documentName = PrintDocumentExecutor.DocumentName(loaded);

        // A copy as printed re-prints the retained body of its source; otherwise the body is
        // built from the current sale.
        string rawBody;
        if (kind == "Copy" && copyContent == "AsPrinted" && source is not null)
        {
            // Only the source row's snapshot columns are read; when it has no snapshot, the body
            // is rebuilt from the current sale.
            var retainedBody = await db.ReceiptIssuances.AsNoTracking()
                .Where(i => i.Id == source.Id)
                .Select(i => new { i.Snapshot, i.SnapshotEncoding, i.SnapshotBytes })
                .FirstAsync(ct);
            rawBody = retainedBody.Snapshot is null
                ? await ReceiptPayloadBuilder.BuildAsync(
                    db, ticket, request.UserId, request.TerminalId, documentName, ct)
                : SnapshotCodec.Decode(retainedBody.Snapshot, retainedBody.SnapshotEncoding, retainedBody.SnapshotBytes);
        }
        else
        {
            rawBody = await ReceiptPayloadBuilder.BuildAsync(
                db, ticket, request.UserId, request.TerminalId, documentName, ct);
        }

        // ApplyAsync returns the final block and the JSON body, and both are used for stamping.
        var embedded = await SlipFacts.ApplyAsync(db, request, ticket, preview, rawBody, ct);
        var finalPreview = embedded.Item1;
        var rawJson = embedded.Item2;
        // The base payload is stamped without the drawer flag; it is what every copy that does not
        // open the drawer receives.
        var baseJson = IssuancePayload.Stamp(rawJson, finalPreview, false);
        var baseDataJson = IssuancePayload.WithLogo(baseJson, shared.Branding.LogoUrl);

        // Which job of an automatic customer receipt opens the cash drawer is chosen once, here.
        PlannedPrintJob? opensDrawer = null;
        // Only an automatic sale receipt of the customer-receipt document may open a drawer.
        if (ReceiptIssuanceKinds.IsSaleReceipt(kind) && request.Origin == "Rule" && loaded.BootstrapKey == "customer-receipt")
        {
            // The first job whose printer has a cash drawer and whose target was not moved opens
            // it.
            opensDrawer = jobs.FirstOrDefault(j => j.Printer.HasCashDrawer && j.MovedFrom is null);
            // DrawerPolicy can veto the drawer, given the time of this document's last rule-issued
            // receipt.
            if (opensDrawer is not null
                && !await DrawerPolicy.AllowsAsync(
                    db, opensDrawer.Printer, ticket,
                    history.LastOrDefault(i => i.Origin == "Rule")?.CreatedAt, ct))
            {
                opensDrawer = null;
            }
        }

        // An as-printed copy with a source stores no new snapshot, since its body is the source's;
        // its record stores encoding "none" and 0 bytes.
        var retained = kind == "Copy" && copyContent == "AsPrinted" && source is not null
            ? null
            : SnapshotCodec.Encode(baseJson);

        // Pending when a receipt dispatcher is available, Unavailable otherwise.
        var deliveryState = sp.GetService<IReceiptDispatchCapability>()?.CanDispatch ?? false
                ? "Pending"
                : "Unavailable";

        // The record's facts reuse the revision, kind, dedup key and links computed above, so the
        // row and the printed payload describe the same issuance.
        var facts = new ReceiptIssuanceFacts(
            tenantId,
            ticket.BranchId,
            ticket.Id,
            currentRevision.Id,
            currentRevision.Revision,
            loaded.Id == Guid.Empty ? null : loaded.Id,
            documentKey,
            kind,
            request.Origin,
            dedupKey,
            request.UserId,
            request.TerminalId,
            now)
        {
            PreviousIssuanceId = restates?.Id,
            SourceIssuanceId = source?.Id ?? restated?.Id,
            SplitFromIssuanceId = splitFromIssuanceId,
            ReturnId = request.ReturnId,
            PaymentId = request.PaymentId,
            CopyScope = kind == "Copy" ? request.Intent == IssuanceIntent.Copy ? request.CopyScope : "AsConfigured" : null,
            CopyContent = copyContent,
            Snapshot = retained?.Bytes,
            SnapshotEncoding = retained?.Encoding ?? "none",
            SnapshotBytes = retained?.UncompressedBytes ?? 0,
            Reconstructed = source?.Reconstructed ?? false,
            TemplateId = jobs[0].Template?.Id,
            RuleId = request.RuleId,
            EventType = request.EventType,
            OpensDrawer = opensDrawer is not null,
            DeliveryState = deliveryState,
            JobCount = planned,
        };
        // The record's id and DispatchGeneration are stamped onto every job enqueued below.
        var record = ReceiptIssuance.Create(facts);

        // ConfirmAboveJobs is null because the confirmation step has already passed.
        var issuanceRequest = new PrintDocumentRequest(
            tenantId,
            ticket.Id,
            request.UserId,
            request.TerminalId,
            loaded.Id,
            loaded.BootstrapKey,
            ConfirmAboveJobs: null);

        // The drawer variant is built only when a drawer job was chosen; otherwise it is the same
        // as the base payload.
        var cashDataJson = opensDrawer is null ? baseDataJson : IssuancePayload.WithLogo(IssuancePayload.Stamp(rawJson, finalPreview, opensDrawer: true), shared.Branding.LogoUrl);

        var consumed = new List<Alnerio.Domain.Printing.Entities.PrintJob>();
        var problems = plan.Problems.ToList();

        // One job is enqueued per copy. The drawer opens only on copy 1 of the chosen job; for
        // example, with three copies, copies 2 and 3 get the base payload.
        foreach (var job in plan.Jobs)
        {
            for (var copy = 1; copy <= job.Copies; copy++)
            {
                var opens = ReferenceEquals(job, opensDrawer) && copy == 1;
                consumed.Add(executor.Enqueue(
                    tenantId,
                    ticket.BranchId,
                    job.Printer,
                    job.Template,
                    ticket.Id,
                    opens ? cashDataJson : baseDataJson,
                    job.Priority,
                    issuanceRequest,
                    loaded,
                    copy,
                    job.HostId,
                    job.MovedFrom?.Id,
                    record.Id,
                    dispatchGeneration: record.DispatchGeneration,
                    opensDrawer: opens));
            }

            // One HostOffline problem is added per planned job whose host is away, not per copy,
            // and its copies are still enqueued.
            if (job.HostAway)
            {
                problems.Add(new PrintDocumentProblem(
                    PrintDocumentProblemKind.HostOffline,
                    job.FirstTarget.Id,
                    job.Printer,
                    "print host not connected, receipt queued"));
            }
        }

        // A new revision is saved only when the sale changed and this is not an as-printed copy.
        if (!revisionUnchanged && newRevision is not null)
        {
            db.SaleRevisions.Add(newRevision);
        }

        db.ReceiptIssuances.Add(record);

        // A lost unique index is a race another claim won; a transient error leaves the claim
        // pending, to be tried again.
        var collisions = sp.GetService<IReceiptIssuanceCollisionDetector>();
        // The revision, the record, the jobs and the baseline are saved together, so a failed save
        // leaves none of them behind.
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex) when (collisions?.Classify(ex) is { } hit && hit != IssuanceCollision.None)
        {
            // A classified unique-index hit becomes a collision that ClaimAsync resolves by
            // readback. When no detector is registered, neither filter matches and the original
            // exception propagates.
            throw new ReceiptIssuanceCollisionException(hit, ticket.Id, documentKey, dedupKey, ex);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && collisions?.IsRetryable(ex) == true)
        {
            // Cancellation is excluded, so a cancelled save is never retried as pending.
            throw new ReceiptIssuerPendingException(ex);
        }
        // Committing releases the ticket row lock taken at the start of the transaction.
        await tx.CommitAsync(ct);

        logger.LogInformation(
            "Issued {Kind} r{Revision} of {Document} for ticket {TicketId}: {Jobs} job(s)",
            kind, currentRevision.Revision, documentKey, ticket.Id, consumed.Count);

        // PlannedJobs counts planned copies; the Print outcome lists the jobs actually enqueued
        // and every problem collected.
        return new IssuanceOutcome(IssuanceStatus.Issued)
        {
            Issuance = record,
            Print = new PrintDocumentOutcome(
                PrintDocumentStatus.Ran, loaded.Mode, PrintDocumentExecutor.DocumentName(loaded), consumed, problems),
            PlannedJobs = planned,
        };
    }

    /// <summary>A queued rule receipt is a candidate. Before it claims and prints, the condition
    /// that caused it is evaluated here on the claim scope.</summary>
    private static async Task<bool> TriggerHoldsAsync(ITenantDbContext db, IssuanceRequest request, Ticket ticket, CancellationToken ct)
    {
        // A rule request without a RuleId has no condition to recheck and is treated as holding.
        if (request.RuleId is not { } ruleId)
        {
            return true;
        }

        var data = await db.RuleDefinitions.AsNoTracking()
            .Where(r => r.Id == ruleId)
            .Select(r => r.ConditionsJson)
            .FirstOrDefaultAsync(ct);

        using var configuration = data is null
            ? null
            : System.Text.Json.JsonDocument.Parse(data);

        // A missing rule row, or an evaluator result of null, also counts as holding.
        // TriggerState, when set, replaces the ticket's current state, so the condition sees the
        // state the event reported.
        return configuration is null
            ? true
            : Alnerio.RuleEngine.Conditions.ConditionEvaluator.EvaluateOutcome(configuration.RootElement, new Dictionary<string, object>
            {
                ["ticket.id"] = ticket.Id,
                ["ticket.state"] = request.TriggerState ?? ticket.State,
                ["ticket.ticketTypeId"] = ticket.TicketTypeId,
                ["ticket.typeId"] = ticket.TicketTypeId,
                ["ticket.departmentId"] = ticket.DepartmentId!,
                ["terminal.id"] = request.TerminalId!,
                ["status.groupCode"] = request.TriggerGroupCode!,
                ["status.code"] = request.TriggerStatusCode!,
                ["status.source"] = request.TriggerStatusSource!,
            })
            ?? true;
    }

    /// <summary>The issuance's document key: the document's bootstrap key, or its id where it
    /// has none.</summary>
    public static string DocumentKeyOf(PrintDocument document)
    {
        // The "N" format writes the id as 32 hex digits without hyphens.
        return document.BootstrapKey ?? document.Id.ToString("N");
    }

    /// <summary>The post-commit delivery: pushes each created job to its printer's live connection, applies the
    /// executor's own push outcomes, and notifies subscribers. A failure of the notification is
    /// only logged.</summary>
    private async Task AfterCommitAsync(IServiceProvider sp, IssuanceOutcome outcome, CancellationToken ct)
    {
        // Uses the context from the given provider, so it runs on whatever scope the caller passes
        // in.
        var db = sp.GetRequiredService<ITenantDbContext>();
        var executor = new PrintDocumentExecutor(
            db, sp.GetRequiredService<IPrintNotificationService>(), sp.GetService<IDeviceHostRegistry>(), logger);

        foreach (var job in outcome.Print.Jobs)
        {
            // Jobs whose printer row no longer exists are skipped without a push.
            var printer = await db.Printers.AsNoTracking().FirstOrDefaultAsync(p => p.Id == job.PrinterId, ct);
            if (printer is null)
            {
                continue;
            }

            // A job without a template id is pushed with a null template.
            var template = job.TemplateId is { } tid
                ? await db.PrintTemplates.AsNoTracking().FirstOrDefaultAsync(t => t.Id == tid, ct)
                : null;

            await executor.PushToLegacyAgentAsync(job, printer, template, job.DataJson, ct);

            // A delivered push is recorded only while the job is still queued.
            if (job.Status == "Sent")
            {
                // The Queued filter means a status that has already moved past Queued is not
                // overwritten with Sent.
                await db.PrintJobs.Where(j => j.Id == job.Id && j.Status == "Queued").ExecuteUpdateAsync(
                    s => s.SetProperty(j => j.Status, "Sent").SetProperty(j => j.SentAt, job.SentAt), ct);
            }
        }

        // Only outcomes that carry an issuance record send the ReceiptIssued notification.
        if (outcome.Issuance is { } issued)
        {
            try
            {
                var notifications = sp.GetRequiredService<IUserNotificationService>();
                await notifications.SendReceiptIssuedAsync(issued.TenantId, new ReceiptIssuedNotification(
                    issued.TicketId, issued.BranchId, issued.Id, issued.Kind), ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Notification failures other than cancellation are logged and do not fail the
                // delivery.
                logger.LogWarning(ex, "ReceiptIssued push failed for ticket {TicketId}", issued.TicketId);
            }
        }
    }
}
