using Alnerio.Application.Common.Attributes;
using Alnerio.Application.Common.Audit;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Application.Common.Services;
using Alnerio.Domain.Common;
using Microsoft.EntityFrameworkCore;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Import;
using Alnerio.Mediation;

namespace Alnerio.Application.Import;

/// <summary>
/// Parse an uploaded file and store it as a draft. Not a preview: this is allowed to write, and
/// writes nothing but the draft and its rows.
/// </summary>
public sealed record UploadImportDraftCommand(string FileName, [property: AuditRedact("(file)")] byte[] Content, string? Sheet = null) : IRequest<ImportDraftDto>, IRequireAnyPermission, IAuditableCommand
{
    /// <summary>Catalog and inventory each, because the write sheets sit under different permissions. READING needs any one of them; that is all. WHAT gets written is decided where the lookups are, because the sheet is in the file.</summary>
    string IRequirePermission.RequiredPermission => "catalog:create";
    IReadOnlyList<string> IRequireAnyPermission.AnyOfPermissions =>
        ["catalog:create", "catalog:edit", "inventory:manage", "inventory:receive"];
}

public sealed class UploadImportDraftCommandHandler
    (ITenantDbContext db, ICurrentTenantService tenant, ImportFileReader reader, ImportDraftReader drafts, IAuditOutcome audit, TimeProvider clock, IFeatureStatus features) : IRequestHandler<UploadImportDraftCommand, ImportDraftDto>
{
    public async Task<ImportDraftDto> Handle(UploadImportDraftCommand request, CancellationToken ct)
    {
        var tid = tenant.TenantId;

        // The record copy is taken with OwnsDraft set, so the change stays on this request's
        // own copy of the access check.
        var access = (await ImportAccess.ForAsync(tenant, features, ct)) with { OwnsDraft = true };
        // Every sheet is tried; the upload is refused only when no sheet at all could be written.
        var refused = ImportColumns.All.Select(s => access.SheetRefusal(s.Key)).ToList();
        if (refused.All(r => r is not null))
            throw new DomainException((access.InventoryManage || access.InventoryReceive) && refused.Contains("IMPORT_SHEET_FEATURE_OFF") ? "IMPORT_SHEET_FEATURE_OFF" : "IMPORT_SHEET_NOT_PERMITTED",
                "You may not write any sheet of an import.");

        var open = await db.ImportDrafts.AsNoTracking()
            .CountAsync(d => d.TenantId == tid && d.CreatedByUserId == tenant.UserId && d.Status == "Draft", ct);
        // At most 20 drafts may stay in "Draft" status per user in this tenant; a 21st upload is
        // refused until one is finished or deleted.
        if (open >= 20)
            throw new DomainException("IMPORT_TOO_MANY_DRAFTS", "Finish or delete an earlier import first.")
            { Details = new { limit = 20 } };

        var parsed = await reader.ReadAsync(request.FileName, request.Content, request.Sheet, ct);

        var branchId = tenant.BranchId;
        if (branchId is null)
        {
            // No branch → the first active one.
            branchId = await db.Branches.AsNoTracking().Where(b => b.TenantId == tid && b.IsActive)
                .OrderByDescending(b => b.IsDefault).ThenBy(b => b.CreatedAt).ThenBy(b => b.Id)
                .Select(b => b.Id).FirstOrDefaultAsync(ct);
        }
        // FirstOrDefaultAsync yields Guid.Empty when the tenant has no active branch, so that case
        // is caught here.
        if (branchId == Guid.Empty)
            throw new DomainException("IMPORT_NO_BRANCH", "No branch found for this tenant.");

        var resolved = await StoreDirectory.ResolveAsync(db, tid, branchId.Value, ct: ct);

        var now = clock.GetUtcNow().UtcDateTime;
        var draft = ImportDraft.Create(tid, "setup", ImportFileName.Leaf(request.FileName),
            tenant.UserId, branchId.Value, resolved.StoreId, now);
        db.ImportDrafts.Add(draft);

        // Mutable owners so evaluation can attach Resolution. A fresh wrapper, not
        // ParsedImportRow with init setters — readers need to see what evaluation determined.
        var rows = parsed.Rows.Select(r => new ImportWorkRow
            {
                Sheet = r.Sheet,
                SourceRow = r.SourceRow,
                Cells = r.Cells,
                Resolution = new ImportRowResolution(
                    default, null, null, null, false, false, false,
                    r.Problems.Count > 0 ? r.Problems : null,
                    ProductReference: r.ProductReference)
            })
            .ToList();

        // When only the opening of the product sheet may be written, every other column of it is
        // forgotten up front, so the match never sees a name the user could not have written, and
        // the verdict tells them what was set aside.
        if (access.WritesOpeningOnly("product"))
            foreach (var r in rows.Where(r => r.Sheet == "product"))
            {
                // Found before any removal, so the cells are not changed while they are being
                // enumerated.
                var ignored = r.Cells.Keys.Where(id => !ImportAccess.OpeningReadColumns.Contains(id)).ToList();
                if (ignored.Count == 0) continue;
                foreach (var id in ignored) r.Cells.Remove(id);
                // IgnoredColumns is set only when something was dropped, so a row that had only
                // opening columns carries no empty list.
                r.Resolution = r.Resolution! with { IgnoredColumns = ignored };
            }

        var lookups = await ImportLookupsLoader.LoadAsync(db, tid, resolved.StoreId, clock, ct);
        // Legacy stock carry repair must happen before evaluation.
        LegacyStockRows.Prepare(rows, lookups);
        // Persisting mode is used because these verdicts are stored with the rows, unlike a
        // preview.
        ImportDraftEvaluator.Evaluate(rows, lookups, ImportEvaluationMode.Persisting);
        // Refused only when there was something to import and none of it was theirs.
        if (rows.Count > 0 && !rows.Any(access.CouldEverWrite))
            throw new DomainException("IMPORT_UPLOAD_NOTHING_PERMITTED", "Nothing in this file is something you may import.");
        // Rows are added only after the permission check, so a refused upload saves neither the
        // draft nor its rows.
        foreach (var row in rows)
        {
            var entity = ImportDraftRow.Create(tid, draft.Id, row.Sheet, row.SourceRow, ImportDraftEvaluator.ToJson(row.Cells), row.Id);
            ImportDraftMapping.Store(entity, row);
            db.ImportDraftRows.Add(entity);
        }
        // The draft and all its rows go in one SaveChanges, so both are saved together or neither
        // is.
        await db.SaveChangesAsync(ct);

        audit.Set("draftId", draft.Id);
        audit.Set("rowCount", rows.Count);
        audit.Subject("draftId");
        audit.Name(draft.Id, "importDraft", draft.FileName, null);

        // The result is read back after saving, so the caller sees the stored draft rather than
        // the objects built here.
        return await drafts.GetAsync(draft.Id, ct);
    }
}

public static class ImportFileName
{
    /// <summary>The file a user handed over, without the folder it happened to sit in.</summary>
    public static string Leaf(string name)
    {
        var n = name ?? string.Empty;
        // Both separators are checked, so "C:\x\a.xlsx" and "x/a.xlsx" both give "a.xlsx". A name
        // ending in a separator gives an empty string.
        var i = n.LastIndexOfAny(new[] { '\\', '/' });
        return i < 0 ? n : n[(i + 1)..];
    }
}
