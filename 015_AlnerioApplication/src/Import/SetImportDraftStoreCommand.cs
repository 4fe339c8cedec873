/*
 * Moves an import draft to another store and judges its rows again against that store's data. The
 * caller's revision must match the draft's, and the store is resolved within the draft's branch.
 * Choosing the store the draft already has writes nothing and returns the draft unchanged, while a
 * real change saves the draft together with its re-judged rows.
 */
using Alnerio.Application.Common.Audit;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Services;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Import;

/// <summary>
/// Moves a draft to another store, counting sold from that store’s own stock (IMP-12).
/// </summary>
public sealed record SetImportDraftStoreCommand(Guid DraftId, Guid StoreId, int DraftRevision)
    : IRequest<ImportDraftDto>, IRequireAnyPermission, IAuditableCommand
{
    IReadOnlyList<string> IRequireAnyPermission.AnyOfPermissions =>
        ["inventory:manage", "inventory:receive"];

    string IRequirePermission.RequiredPermission => "inventory:receive";
}

public sealed class SetImportDraftStoreCommandHandler(
    ITenantDbContext db,
    ICurrentTenantService tenant,
    IFeatureStatus features,
    ImportDraftEditor editor,
    ImportDraftReader reader,
    IAuditOutcome audit,
    TimeProvider clock)
    : IRequestHandler<SetImportDraftStoreCommand, ImportDraftDto>
{
    public async Task<ImportDraftDto> Handle(SetImportDraftStoreCommand request, CancellationToken ct)
    {
        var (draft, entities) = await editor.LoadAsync(
            request.DraftId, await ImportAccess.ForAsync(tenant, features, ct), ct);
        // A stale revision is refused before anything changes, so two editors cannot overwrite
        // each other's work.
        if (draft.Revision != request.DraftRevision)
        {
            throw new ConflictException("IMPORT_DRAFT_CHANGED",
                "This import changed. Reload it and try again.");
        }

        var store = await StoreDirectory.ResolveAsync(
            db, tenant.TenantId, draft.BranchId, request.StoreId, ct);
        var before = draft.StoreId;
        // Same store: the draft is returned as it stands, with an empty Rejudged list because no
        // row was judged again.
        if (store.StoreId == before)
        {
            audit.NothingWritten();
            return await reader.GetAsync(draft.Id, ct) with { Rejudged = [] };
        }

        draft.SetStore(store.StoreId);
        var work = entities.Select(ImportDraftMapping.ToWork).ToList();
        // Lookups are loaded for the new store, so saving judges each row against that store's
        // stock and not the old one's.
        var lookups = await ImportLookupsLoader.LoadAsync(
            db, tenant.TenantId, store.StoreId, clock, ct);
        var saved = await editor.SaveAsync(draft, entities, work, lookups, ct);
        // Access is taken from the draft after the move; it decides which re-judged rows the
        // caller is shown.
        var access = (await ImportAccess.ForAsync(tenant, features, ct)).ForDraft(draft, tenant.UserId);

        // The old store is recorded as the before value.
        audit.Before("storeId", before);
        audit.Set("draftId", draft.Id);
        audit.Set("storeId", store.StoreId);
        audit.Subject("draftId");
        audit.Name(draft.Id, "importDraft", draft.FileName);
        return await reader.GetAsync(draft.Id, ct) with { Rejudged = saved.RejudgedFor(access, null) };
    }
}
