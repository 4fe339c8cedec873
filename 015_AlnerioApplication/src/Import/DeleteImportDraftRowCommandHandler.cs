using Alnerio.Application.Common.Audit;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Services;
using Alnerio.Mediation;

namespace Alnerio.Application.Import;

// Removes one line from a draft — one that was never imported.
//
// A committed row is refused.
public sealed record DeleteImportDraftRowCommand(
    Guid DraftId, Guid RowId, int RowRevision) : IRequest<ImportDraftDto>, IRequireAnyPermission, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Required alongside the any-of list below; both checks apply to this command.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:create";

    // Any one of these permissions is enough to touch an import; which
    // sections may be changed is decided inside the handler.
    IReadOnlyList<string> IRequireAnyPermission.AnyOfPermissions => new[]
    {
        "catalog:create", "catalog:edit",
        "inventory:manage", "inventory:receive",
    };
}

public sealed class DeleteImportDraftRowCommandHandler : IRequestHandler<DeleteImportDraftRowCommand, ImportDraftDto>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly IFeatureStatus _features;
    private readonly ImportDraftEditor _editor;
    private readonly ImportDraftReader _reader;
    private readonly IAuditOutcome _audit;
    private readonly TimeProvider _clock;

    public DeleteImportDraftRowCommandHandler(
        ITenantDbContext db,
        ICurrentTenantService tenant,
        IFeatureStatus features,
        ImportDraftEditor editor,
        ImportDraftReader reader,
        IAuditOutcome audit,
        TimeProvider clock)
    {
        _db = db;
        _tenant = tenant;
        _features = features;
        _editor = editor;
        _reader = reader;
        _audit = audit;
        _clock = clock;
    }

    public async Task<ImportDraftDto> Handle(DeleteImportDraftRowCommand request, CancellationToken ct)
    {
        // Access is built for the user before the draft is known, and narrowed to this draft after
        // loading.
        var any = await ImportAccess.ForAsync(_tenant, _features, ct);

        ImportAccess access;
        (var draft, var entities) =
            await _editor.LoadAsync(request.DraftId, any, ct);

        // A row outside this draft or tenant is reported as not found, after the draft itself has
        // passed its checks.
        var entity = entities.FirstOrDefault(r => r.Id == request.RowId)
            ?? throw new NotFoundException(nameof(Domain.Import.ImportDraftRow), request.RowId);

        // The access rules for this draft decide whether the row's sheet
        // may be changed.
        access = any.ForDraft(draft, _tenant.UserId);

        // Refused both when the sheet is off limits and when only opening entries may be written
        // to it.
        if (access.SheetRefusal(entity.Sheet) is not null ||
            access.WritesOpeningOnly(entity.Sheet))
        {
            throw new ForbiddenException("You may not edit this section of the import.");
        }

        // Runs before the revision check, so a committed row reports committed rather than a
        // conflict.
        ImportDraftEditor.EnsureNotCommitted(entity);

        // The client's revision must match the loaded one exactly; any difference means someone
        // else changed the row.
        if (entity.Revision != request.RowRevision)
        {
            throw new ConflictException(
                "IMPORT_DRAFT_CHANGED", "This row changed. Reload it and try again.");
        }

        // Removed from the list too, so the remaining rows are re-evaluated without it and
        // SaveAsync does not add it back.
        _db.ImportDraftRows.Remove(entity);
        entities.Remove(entity);

        var work = entities.Select(ImportDraftMapping.ToWork).ToList();
        var lookups = await ImportLookupsLoader.LoadAsync(
            _db, _tenant.TenantId, draft.StoreId, _clock, ct);

        // The deleted row is absent from the loaded revisions, since SaveAsync reads them after it
        // left the list.
        var saved = await _editor.SaveAsync(draft, entities, work, lookups, ct);

        // Audit values are set only after a successful save; a conflict throws before any are
        // recorded.
        _audit.Set("draftId", draft.Id);
        _audit.Set("sheet", entity.Sheet);
        _audit.Set("sourceRow", entity.SourceRow);
        _audit.Subject("draftId");

        // Names the draft the row was deleted from.
        _audit.Name(draft.Id, "importDraft", draft.FileName, null);

        // Read the draft back; only moved rows the caller may read are
        // reported as re-judged.
        var draftDto = await _reader.GetAsync(draft.Id, ct);
        // No edited row is passed, since the deleted row no longer exists to report.
        return draftDto with { Rejudged = saved.RejudgedFor(access) };
    }
}
