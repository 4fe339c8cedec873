using Alnerio.Application.Common.Audit;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.Import;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Import;

/// <summary>
/// Throws an unfinished draft away — an upload you decided against. Clearing the list in place of
/// this would strand a party that is still mapping the wizard: its next book-in lands on a draft
/// nobody sees and nobody can reach twice. What is thrown away leaves nothing behind.
/// </summary>
public sealed record DeleteImportDraftCommand(Guid DraftId)
    : IRequest<bool>, IRequireAnyPermission, IAuditableCommand
{
    // Anyone who may import may throw away their own unfinished draft; the owner-only rule is
    // enforced below.
    IReadOnlyList<string> IRequireAnyPermission.AnyOfPermissions =>
        ["catalog:create", "catalog:edit", "inventory:manage", "inventory:receive"];

    string IRequirePermission.RequiredPermission => "catalog:create";
}

public sealed class DeleteImportDraftCommandHandler(
    ITenantDbContext db,
    ICurrentTenantService tenant,
    IFeatureStatus features,
    IAuditOutcome audit)
    : IRequestHandler<DeleteImportDraftCommand, bool>
{
    public async Task<bool> Handle(DeleteImportDraftCommand request, CancellationToken ct)
    {
        var draft = await db.ImportDrafts
                       .FirstOrDefaultAsync(d => d.Id == request.DraftId && d.TenantId == tenant.TenantId, ct)
                   ?? throw new NotFoundException(nameof(ImportDraft), request.DraftId);
        var access = (await ImportAccess.ForAsync(tenant, features, ct)).ForDraft(draft, tenant.UserId);
        // An account limited to its own drafts gets not-found for another's draft, so it cannot
        // tell the draft exists.
        if (access.OwnDraftsOnly && draft.CreatedByUserId != tenant.UserId)
        {
            throw new NotFoundException(nameof(ImportDraft), request.DraftId);
        }
        // Only a draft still in the Draft status may be thrown away; finished imports are refused.
        if (draft.Status != "Draft")
        {
            throw new DomainException("IMPORT_DRAFT_FINISHED", "This import has already been finished.");
        }

        // Only the distinct sheet names are needed, read without tracking since the rows are not
        // changed here.
        var sheets = await db.ImportDraftRows.AsNoTracking()
            .Where(r => r.DraftId == draft.Id && r.TenantId == tenant.TenantId)
            .Select(r => r.Sheet).Distinct().ToListAsync(ct);

        // Someone else's draft may only be thrown away when every sheet in it is one this
        // account may work on.
        if (draft.CreatedByUserId != tenant.UserId)
        {
            // The first sheet this account may not work on supplies the refusal reason; a draft
            // with no rows has no sheets and is never refused here.
            var refusal = sheets.Select(access.SheetRefusal).FirstOrDefault(r => r is not null);
            if (refusal is not null)
            {
                throw new ForbiddenException("You may not delete this import.", refusal);
            }
        }

        db.ImportDrafts.Remove(draft);
        try
        {
            // A concurrency failure on save means the draft changed or went away since it was
            // read, and is reported with the same conflict code as a stale revision.
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            throw new ConflictException("IMPORT_DRAFT_CHANGED",
                "This import changed. Reload it and try again.");
        }

        // The audit record is written only after the delete has been saved.
        audit.Set("draftId", draft.Id);
        audit.Subject("draftId");
        audit.Name(draft.Id, "importDraft", draft.FileName);
        return true;
    }
}
