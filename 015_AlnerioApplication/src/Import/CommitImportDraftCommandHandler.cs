using System.Data;
using System.Runtime.ExceptionServices;
using Alnerio.Application.Common.Audit;
using Alnerio.Application.Common.Diagnostics;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Services;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Common;
using Alnerio.Domain.Import;
using Alnerio.Domain.Inventory;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Import;

// Commits a reviewed import draft.
//
// The rows are re-evaluated against freshly loaded lookups *inside* a SERIALIZABLE
// transaction, before anything is written, so the re-read and the writes are one
// question, not two.
//
// A row that now answers differently joins the held set. If accepting leaves nothing
// to write, the draft is not closed: the transaction rolls back and the draft stays
// a draft.
public sealed partial class CommitImportDraftCommandHandler : IRequestHandler<CommitImportDraftCommand, ImportCommitResultDto>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly IFeatureStatus _features;
    private readonly SetupImportWriter _writer;
    private readonly IAuditOutcome _audit;
    private readonly TimeProvider _clock;
    private readonly ILogger<CommitImportDraftCommandHandler> _logger;
    private readonly IImportWriteFailureClassifier _failures;

    public CommitImportDraftCommandHandler(
        ITenantDbContext db,
        ICurrentTenantService tenant,
        IFeatureStatus features,
        SetupImportWriter writer,
        IAuditOutcome audit,
        TimeProvider clock,
        ILogger<CommitImportDraftCommandHandler> logger,
        IImportWriteFailureClassifier failures)
    {
        _db = db;
        _tenant = tenant;
        _features = features;
        _writer = writer;
        _audit = audit;
        _clock = clock;
        _logger = logger;
        _failures = failures;
    }

    // A commit that loses a race (a serialization failure or deadlock) is run again from the
    // start, on a cleared context, up to this many times; then the caller is told to retry.
    private const int MaxAttempts = 3;

    public async Task<ImportCommitResultDto> Handle(CommitImportDraftCommand request, CancellationToken ct)
    {
        // The caller's standing, judged against this draft. Someone who may only work their
        // own imports does not learn that another's exists.
        var granted = await ImportAccess.ForAsync(_tenant, _features, ct);
        var owned = await _db.ImportDrafts
            .AsNoTracking()
            .FirstOrDefaultAsync(d => d.Id == request.DraftId && d.TenantId == _tenant.TenantId, ct);
        if (owned is null || granted.OwnDraftsOnly && owned.CreatedByUserId != _tenant.UserId)
            throw new NotFoundException(nameof(ImportDraft), request.DraftId);
        var access = granted.ForDraft(owned, _tenant.UserId);

        bool LostRace(Exception ex) => _failures.Classify(ex) == ImportWriteFailure.LostRace;

        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // A lost race is expected here and retried, so it is not logged as a fault.
                using var expected = ExpectedDatabaseFailure.Expect(LostRace);
                return access.Project(await CommitOnceAsync(request, access, ct));
            }
            catch (Exception ex) when (ex is not DomainException and not OperationCanceledException)
            {
                // Nothing of the failed attempt may ride into the next one or into the answer.
                _db.ChangeTracker.Clear();

                switch (_failures.Classify(ex))
                {
                    case ImportWriteFailure.LostRace when attempt < MaxAttempts:
                        _logger.LogInformation("Import {DraftId} commit lost a race, attempt {Attempt}; retrying",
                            request.DraftId, attempt);
                        continue;
                    case ImportWriteFailure.LostRace:
                        throw new ConflictException(ImportCodes.CommitBusy,
                            "Another save reached this import at the same moment. Nothing was written; confirm again.");
                    case ImportWriteFailure.Refused:
                        throw new DomainException(ImportCodes.WriteRefused,
                            "The database refused a row of this import. Nothing was written.")
                        {
                            Details = new { constraint = _failures.ConstraintOf(ex) }
                        };
                    default:
                        // A programming error propagates as it was thrown.
                        ExceptionDispatchInfo.Capture(ex).Throw();
                        throw;
                }
            }
        }
    }

    private async Task<ImportCommitResultDto> CommitOnceAsync(
        CommitImportDraftCommand request, ImportAccess access, CancellationToken ct)
    {
        var tid = _tenant.TenantId;
        var now = _clock.GetUtcNow().UtcDateTime;

        await using var tx = await _db.Database
            .BeginTransactionAsync(IsolationLevel.Serializable, ct);

        // The draft is read after entering the transaction, so a competing writer on the
        // same draft serialises with this request.
        //
        // The read is scoped to its tenant here, as everywhere else.
        var draft = await _db.ImportDrafts
            .FirstOrDefaultAsync(d => d.Id == request.DraftId && d.TenantId == tid, ct)
                ?? throw new NotFoundException(nameof(ImportDraft), request.DraftId);

        // Finished already, or changed since review. A retry of the request that finished
        // it still gets its answer (below); anyone else is told what happened.
        if (draft.Status != "Draft"
            || draft.Revision != request.Revision)
        {
            // Read the status before rolling back, because the tracker is cleared next and the
            // draft's values must not be needed after that.
            var finishedAs = draft.Status;

            // Roll back and clear first, so the replay below reads committed data and no tracked
            // entity from this attempt leaks into it.
            await tx.RollbackAsync(ct);
            _db.ChangeTracker.Clear();

            // A replay matches on the request id or on the reviewed revision, so both a retried
            // request and a second confirmation of the same revision get the recorded result.
            var replayed = await ReplayAsync(request, ct);

            if (replayed is not null)
            {
                _audit.Replayed();
                return replayed;
            }

            // Without a recorded outcome, a finished draft and a draft revised since review get
            // different errors.
            if (finishedAs != "Draft")
            {
                throw new DomainException(
                    "IMPORT_DRAFT_FINISHED",
                    "This import has already been finished.");
            }

            throw new ConflictException(
                "IMPORT_DRAFT_CHANGED",
                "This import changed. Reload it and review again.");
        }

        // The claim is saved inside the transaction, so it ends with the transaction on every
        // rollback path below and only lasts when the commit succeeds.
        draft.Claim(now);
        await _db.SaveChangesAsync(ct);

        // Resolve the store once for the whole run: every row of a draft belongs to one place.
        var writeStore = await StoreDirectory.ResolveForWriteAsync(
            _db, tid, draft.BranchId, draft.StoreId, ct);

        var storedRows = await _db.ImportDraftRows
            .Where(r => r.DraftId == draft.Id && r.TenantId == tid)
            .ToListAsync(ct);

        var rows = storedRows
            .Select(ImportDraftMapping.ToWork)
            .ToList();

        // Re-evaluate against fresh lookups, scoped to the store this transaction resolved,
        // so the check and the write it gates name the same store.
        var lookups = await ImportLookupsLoader.LoadAsync(_db, tid, writeStore.StoreId, _clock, ct);
        var evaluation = ImportDraftEvaluator.Evaluate(
            rows, lookups, ImportEvaluationMode.Commit);

        // Only the rows this request may act on are selected for writing.
        var open = rows.Where(r => r.IsOpen).Except(evaluation.Added).ToList();
        var selection = ImportCommitSelection.Of(open, lookups, access);
        var refused = selection.Refused;
        var held = selection.Held;

        if (request.Mode == "all" && held.Count > 0)
        {
            // All-or-nothing: nothing was written and the draft is still a draft.
            // The first held row (in source order) gives the reason.
            await tx.RollbackAsync(ct);
            _db.ChangeTracker.Clear();

            // Held is in source order, so the first entry is the earliest row in the file.
            var first = held[0];

            // A refusal code for that row wins; otherwise the generic code is used.
            throw new DomainException(
                    refused.GetValueOrDefault(first.Id) ?? "IMPORT_COMMIT_HAS_PROBLEMS",
                    "This import cannot be confirmed whole; nothing was written.")
                {
                    Details = new
                    {
                        Count = held.Count,
                        Sheet = access.CanReadSheet(first.Sheet) ? first.Sheet : null
                    }
                };
        }

        var writable = selection.Write;

        // If every open row is a `skip`, nothing remains; this branch is passed and the draft is
        // finished with no writes.
        if (writable.Count == 0 && RowsRemaining(open, NoOutcomes) > 0)
        {
            // There is nothing to write, so the draft is not settled. Roll back: the claim
            // above ends, and a later attempt starts from the state it left.
            await tx.RollbackAsync(ct);
            _db.ChangeTracker.Clear();
            _audit.NothingWritten();

            // Both revisions are the requested one and nothing was written. For example, 4 open
            // rows with 1 `skip` and none writable give 3 remaining.
            return new ImportCommitResultDto(
                draft.Id, request.Revision, request.Revision, "Draft",
                0, RowsRemaining(open, NoOutcomes), [], Held(held, refused), 0, 0);
        }

        // An empty change set never reaches the writer.
        var outcomes = writable.Count == 0
            ? new Dictionary<Guid, ImportRowOutcome>()
            : await _writer.WriteAsync(ImportChangeSet.Build(writable, lookups), lookups, writeStore, ct);

        // Rows left unwritten that point at a record just written are re-stamped against
        // lookups loaded after the write.
        var dependents = open
            .Where(r => !outcomes.ContainsKey(r.Id))
            .ToList();

        // Loading the lookups again costs a query, so it only happens when a dependent row refers
        // to a record this run wrote.
        if (dependents.Any(r => ImportDraftEvaluator.PointsAtWritten(r, outcomes)))
        {
            ImportDraftEvaluator.RestampCommitted(
                dependents, outcomes,
                await ImportLookupsLoader.LoadAsync(_db, tid, writeStore.StoreId, _clock, ct));
        }

        foreach (var row in open)
        {
            // A work row with no stored row has nothing to update and is passed over.
            var stored = storedRows.FirstOrDefault(e => e.Id == row.Id);

            if (stored is null) continue;

            // A written row stores its outcome. Any other row keeps its re-evaluated state, which
            // includes a re-stamp.
            if (outcomes.TryGetValue(row.Id, out var outcome))
            {
                stored.MarkCommitted(ImportDraftEvaluator.ToJson(outcome));
            }
            else
            {
                ImportDraftMapping.Store(stored, row);
            }
        }

        // For example, 5 open rows with 3 written and 1 `skip` leave 1 remaining, and the draft
        // stays a draft.
        var remaining = RowsRemaining(open, outcomes);

        var results = writable
            .Select(r => new ImportCommitRowResultDto(
                r.Id, r.Sheet, r.SourceRow,
                outcomes[r.Id].Result, outcomes[r.Id].RecordId))
            .ToList();

        var state = remaining > 0 ? "Draft" : "Committed";

        var result = new ImportCommitResultDto(
            draft.Id,
            request.Revision,
            draft.Revision,
            state,
            results.Count,
            remaining,
            results,
            Held(held, refused),
            0,
            0);

        // This is the same JSON the replay returns, so a retry gets this result unchanged.
        var outcomeJson = ImportDraftEvaluator.ToJson(result);

        draft.Finish(remaining > 0, outcomeJson, now);
        // The commit record is what ReplayAsync finds later, keyed by request id and revision.
        _db.ImportDraftCommits.Add(
            Alnerio.Domain.Import.ImportDraftCommit.Create(tid, draft.Id, request.Revision, request.RequestId, outcomeJson, now));

        // Save before commit, so the row updates, the finished draft and the commit record become
        // visible together.
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // Audit and logging run only after a successful commit.
        _audit.Set("draftId", draft.Id);
        _audit.Set("mode", request.Mode);
        _audit.Set("created", results.Count(r => r.Result == "created"));
        _audit.Set("updated", results.Count(r => r.Result == "updated"));
        _audit.Set("remaining", remaining);
        _audit.Set("recordIds", results.Where(r => r.RecordId is not null).Select(r => r.RecordId).Distinct().ToList());
        _audit.Subject("draftId");
        _audit.Name(draft.Id, "importDraft", draft.FileName, null);

        _logger.LogInformation("Import {DraftId} committed {Count} rows, {Remaining} remain",
            draft.Id, results.Count, remaining);

        return result;
    }

    // A retry of a commit that already finished: the recorded result, unchanged.
    private async Task<ImportCommitResultDto?> ReplayAsync(CommitImportDraftCommand request, CancellationToken ct)
    {
        // Tenant-scoped like every read. Without tracking, nothing is left in the cleared change
        // tracker.
        var json = await _db.ImportDraftCommits
            .AsNoTracking()
            .Where(c => c.TenantId == _tenant.TenantId
                && c.DraftId == request.DraftId
                && (c.RequestId == request.RequestId || c.Revision == request.Revision))
            .Select(c => c.OutcomeJson)
            .FirstOrDefaultAsync(ct);

        return json is null ? null : ImportDraftEvaluator.FromJson<ImportCommitResultDto>(json);
    }

    // A row is settled once it has an outcome. What is left of the run is everything else
    // — except a row asked to `skip`, which was always going to be left.
    private static int RowsRemaining(
        IEnumerable<ImportWorkRow> open, IReadOnlyDictionary<Guid, ImportRowOutcome> outcomes)
        => open.Count(r => !outcomes.ContainsKey(r.Id) && r.Action != "skip");

    // A held row keeps its reason: the refusal recorded for it, its first blocking
    // problem, or else a dependency.
    private static List<ImportCommitHeldDto> Held(
            IReadOnlyList<ImportWorkRow> held,
            IReadOnlyDictionary<Guid, string> refused)
        => [.. held.Select(r => new ImportCommitHeldDto(
            r.Id, r.Sheet, r.SourceRow,
            refused.GetValueOrDefault(r.Id)
                ?? (r.Status == "problem"
                    ? r.Problems.First(p => !p.Warning).Code
                    : "IMPORT_HELD_BY_DEPENDENCY")))];

    // No row settled yet.
    private static readonly IReadOnlyDictionary<Guid, ImportRowOutcome> NoOutcomes =
        new Dictionary<Guid, ImportRowOutcome>();
}
