using System.Linq;
using System.Text.Json;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Import;

// The two halves of one edit, owned once.
//
// What an edit must do — find the row, reject a save against a revision
// that is no longer there, evaluate, remove what evaluation expelled, write
// what it produced, advance the draft, and translate a lost race into
// CONFLICT — is shared here by the edit handlers.
public sealed class ImportDraftEditor
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly TimeProvider _clock;

    public ImportDraftEditor(
        ITenantDbContext db, ICurrentTenantService tenant, TimeProvider clock)
    {
        _db = db;
        _tenant = tenant;
        _clock = clock;
    }

    // The draft, its rows, and the refusal that comes before any of them.
    //
    // The user's own access is applied against the draft before anything
    // else: a draft that is not theirs is reported as though it did not
    // exist, so a stranger cannot tell that an id exists.
    //
    // The draft is loaded first, and the finished check comes after the
    // ownership check: a stranger's finished draft must not produce a
    // different code than the same request aimed at nothing.
    public async Task<(Domain.Import.ImportDraft Draft, List<Domain.Import.ImportDraftRow> Entities)>
        LoadAsync(Guid draftId, ImportAccess access, CancellationToken ct)
    {
        // Tenant is part of the lookup, so another tenant's draft id fails the same way as an
        // unknown id.
        var draft = await _db.ImportDrafts.FirstOrDefaultAsync(
            d => d.Id == draftId && d.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(Domain.Import.ImportDraft), draftId);
        // Same exception and arguments as the missing case, so the two responses cannot be told
        // apart.
        if (access.OwnDraftsOnly && draft.CreatedByUserId != _tenant.UserId)
        {
            throw new NotFoundException(nameof(Domain.Import.ImportDraft), draftId);
        }

        // Checked only after ownership, so a stranger's finished draft still reports not found.
        if (draft.Status != "Draft")
        {
            throw new Domain.Common.DomainException(
                "IMPORT_DRAFT_FINISHED", "This import has already been finished.");
        }

        // Rows are filtered by tenant as well as draft, matching the draft query.
        var entities = await _db.ImportDraftRows
            .Where(r => r.DraftId == draftId && r.TenantId == _tenant.TenantId)
            .ToListAsync(ct);
        return (draft, entities);
    }

    // A row that was already imported can no longer be changed.
    public static void EnsureNotCommitted(Domain.Import.ImportDraftRow row)
    {
        if (row.Status == "committed")
        {
            throw new Domain.Common.DomainException(
                "IMPORT_ROW_COMMITTED", "This row was already imported.");
        }
    }

    // Persists an edit, signalling a lost race as CONFLICT.
    //
    // When the database rejects the save as a concurrency conflict we say
    // the draft changed rather than error.
    public async Task<ImportDraftSave> SaveAsync(
        Domain.Import.ImportDraft draft,
        List<Domain.Import.ImportDraftRow> entities,
        List<ImportWorkRow> work,
        ImportLookups lookups,
        CancellationToken ct)
    {
        // Captured before any Store call overwrites revisions; rows created below are absent and
        // later report zero.
        var loaded = entities.ToDictionary(e => e.Id, e => e.Revision);
        var evaluation = ImportDraftEvaluator.Evaluate(
            work, lookups, ImportEvaluationMode.Persisting);

        var moved = new List<Domain.Import.ImportDraftRow>();

        // Rows the evaluation expelled are removed outright.
        foreach (var gone in evaluation.Removed)
        {
            // An expelled id with no loaded entity is skipped rather than treated as an error.
            var row = entities.FirstOrDefault(e => e.Id == gone.Id);
            if (row is not null)
            {
                _db.ImportDraftRows.Remove(row);
                // Taken out of the list too, so the loop below does not find it and recreate or
                // update it.
                entities.Remove(row);
            }
        }

        foreach (var row in work)
        {
            // A work row with no matching entity is new and is always added to the moved set.
            var existing = entities.FirstOrDefault(e => e.Id == row.Id);
            if (existing is null)
            {
                var created = Domain.Import.ImportDraftRow.Create(
                    _tenant.TenantId, draft.Id, row.Sheet, row.SourceRow,
                    ImportDraftEvaluator.ToJson(row.Cells), row.Id);
                ImportDraftMapping.Store(created, row);
                _db.ImportDraftRows.Add(created);
                entities.Add(created);
                moved.Add(created);
            }
            else if (row.IsOpen)
            {
                // A row that was committed stays as it is.
                if (ImportDraftMapping.Store(existing, row))
                {
                    // Only rows whose Store call reports a change count as moved, so untouched
                    // rows keep their revision out of the response.
                    moved.Add(existing);
                }
            }
        }

        // The draft is advanced on every save, even when no row moved, so a concurrent editor of
        // the same draft hits the conflict below.
        draft.Advance(_clock.GetUtcNow().UtcDateTime);

        try
        {
            await _db.SaveChangesAsync(ct);
            return new ImportDraftSave(evaluation, moved, loaded);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Uses the same code as the handler's stale-revision check, so callers treat both
            // races alike.
            throw new ConflictException(
                "IMPORT_DRAFT_CHANGED", "This import changed. Reload it and try again.");
        }
    }
}
