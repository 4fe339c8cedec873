/*
 * Handles creating, updating, deleting, listing and reading a tenant's print documents, each with
 * its list of print targets. Create and update check the name first, build and validate targets
 * against the tenant's own records, then save and re-read through GetAsync, so the caller receives
 * the stored state. Delete and mode changes are refused while the document is in use, meaning it
 * has a bootstrap key or a saved ExecutePrintDocument rule mentions its id. Every query is limited
 * to the current tenant's id, except MapAsync's lookups of target names.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Automation.Entities;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Common;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Documents;

public class PrintDocumentCommandHandlers(ITenantDbContext db, ICurrentTenantService tenant)
    : IRequestHandler<CreatePrintDocumentCommand, PrintDocumentDto>,
      IRequestHandler<UpdatePrintDocumentCommand, PrintDocumentDto>,
      IRequestHandler<DeletePrintDocumentCommand, Unit>,
      IRequestHandler<ListPrintDocumentsQuery, List<PrintDocumentDto>>,
      IRequestHandler<GetPrintDocumentQuery, PrintDocumentDto>
{
    /// <summary>
    /// Order matters: the name check and target validation can throw before anything is added. The
    /// document is therefore attached only once it is fully built, and SaveNamedAsync is the single
    /// save.
    /// </summary>
    public async Task<PrintDocumentDto> Handle(CreatePrintDocumentCommand request, CancellationToken ct)
    {
        await EnsureNameFreeAsync(request.Name, exceptId: null, ct);

        var document = PrintDocument.Create(tenant.TenantId, request.Name, request.Mode);
        if (!request.IsActive)
            document.SetActive(false);
        // A null OncePerSale leaves the flag at whatever PrintDocument.Create set.
        if (request.OncePerSale is { } once)
            document.SetOncePerSale(once);
        var targets = await BuildTargetsAsync(request.Targets, ct);
        document.ReplaceTargets(targets);

        db.PrintDocuments.Add(document);
        await SaveNamedAsync(document.Name, document.Id, ct);
        // The document is re-read without tracking so the DTO carries the saved targets and their
        // looked-up names.
        return await GetAsync(document.Id, ct);
    }

    public async Task<PrintDocumentDto> Handle(UpdatePrintDocumentCommand request, CancellationToken ct)
    {
        var document = await db.PrintDocuments
                           .Include(d => d.Targets)
                           .FirstOrDefaultAsync(d => d.Id == request.DocumentId && d.TenantId == tenant.TenantId, ct)
                       ?? throw new NotFoundException(nameof(PrintDocument), request.DocumentId);

        // The in-use check comes before any property is touched, so a refused mode change leaves
        // the tracked entity unmodified.
        if (document.Mode != request.Mode && await InUseAsync(document, ct))
            throw new DomainException("PRINT_DOCUMENT_IN_USE",
                "A rule runs this document for what it prints now; its mode cannot change while it is in use.");

        await EnsureNameFreeAsync(request.Name, document.Id, ct);
        // Comparing against the trimmed request name means a name that differs only by surrounding
        // spaces does not cause a rename.
        if (document.Name != request.Name.Trim()) document.Rename(request.Name);
        if (document.Mode != request.Mode) document.ChangeMode(request.Mode);
        if (document.IsActive != request.IsActive) document.SetActive(request.IsActive);
        // As on create, a null OncePerSale keeps the stored value rather than clearing it.
        if (request.OncePerSale is { } once) document.SetOncePerSale(once);

        // BuildTargetsAsync runs first and throws on any bad target, so the existing targets are
        // replaced only when the whole new list is valid.
        PrintDocumentsBootstrap.SetTargets(db, document, await BuildTargetsAsync(request.Targets, ct));

        // Keep the kitchen slip's and the send slip's printer routing in
        // step with their document's rows.
        if (document.BootstrapKey is "kitchen-slip" or "send-slip")
        {
            // Only documents whose bootstrap key is kitchen-slip or send-slip reach this point.
            // The kitchen and send slip documents returned here are passed together, so the
            // routing is rewritten from both and not just the one being edited.
            var slips = await PrintDocumentsBootstrap.EnsureDocumentsAsync(db, tenant.TenantId, ct);
            await PrinterRoutingProjection.RewriteAsync(db, tenant.TenantId,
                slips.Kitchen, slips.Send, ct);
        }

        // Routing changes and document changes are saved in the same SaveChangesAsync call inside
        // SaveNamedAsync.
        await SaveNamedAsync(document.Name, document.Id, ct);
        return await GetAsync(document.Id, ct);
    }

    public async Task<Unit> Handle(DeletePrintDocumentCommand request, CancellationToken ct)
    {
        var document = await db.PrintDocuments
                           .Include(d => d.Targets)
                           .FirstOrDefaultAsync(d => d.Id == request.DocumentId && d.TenantId == tenant.TenantId, ct)
                       ?? throw new NotFoundException(nameof(PrintDocument), request.DocumentId);

        // Built-in documents always count as in use, so this refusal also blocks deleting them.
        if (await InUseAsync(document, ct))
            throw new DomainException("PRINT_DOCUMENT_IN_USE",
                "A rule runs this document (or the system needs it); switch it off instead of deleting it.");

        // The targets loaded through Include are removed explicitly alongside the document in the
        // same save.
        db.PrintDocumentTargets.RemoveRange(document.Targets);
        db.PrintDocuments.Remove(document);
        await db.SaveChangesAsync(ct);
        return Unit.Value;
    }

    public async Task<List<PrintDocumentDto>> Handle(ListPrintDocumentsQuery request, CancellationToken ct)
    {
        // Ordering by BootstrapKey == null sorts false before true. Documents with a bootstrap key
        // therefore come first, and each group is then sorted by name.
        var documents = await db.PrintDocuments.AsNoTracking()
            .Include(d => d.Targets)
            .Where(d => d.TenantId == tenant.TenantId)
            .OrderBy(d => d.BootstrapKey == null)      // the built-ins first
            .ThenBy(d => d.Name)
            .ToListAsync(ct);
        return await MapAsync(documents, ct);
    }

    public Task<PrintDocumentDto> Handle(GetPrintDocumentQuery request, CancellationToken ct) =>
        GetAsync(request.DocumentId, ct);

    /// <summary>
    /// Create, update and the get query all share this tenant-scoped read. An id from another
    /// tenant gives NotFoundException, the same as a missing id.
    /// </summary>
    private async Task<PrintDocumentDto> GetAsync(Guid id, CancellationToken ct)
    {
        var document = await db.PrintDocuments.AsNoTracking()
                           .Include(d => d.Targets)
                           .FirstOrDefaultAsync(d => d.Id == id && d.TenantId == tenant.TenantId, ct)
                       ?? throw new NotFoundException(nameof(PrintDocument), id);
        // The single document is wrapped in a list so it can reuse the batch mapping; one document
        // in gives exactly one DTO out.
        return (await MapAsync([document], ct)).Single();
    }

    /// <summary>Builds a document's destinations from the request, checking every referenced
    /// record: a target that names something that is not there, or that belongs to another outlet,
    /// is a request error and not a row silently dropped.</summary>
    private async Task<List<PrintDocumentTarget>> BuildTargetsAsync(
        List<PrintDocumentTargetInput> inputs, CancellationToken ct)
    {
        // A null list is treated as empty. Every id set is then empty, each count is zero, and the
        // result is an empty target list.
        inputs ??= [];
        var tenantId = tenant.TenantId;

        // Each set holds distinct ids, so several targets naming the same record count it once.
        // Example: targets naming printers P, P and Q give {P, Q}, and two matching tenant
        // printers are expected.
        var printerIds = inputs.Where(i => i.PrinterId != null).Select(i => i.PrinterId!.Value).ToHashSet();
        var templateIds = inputs.Where(i => i.TemplateId != null).Select(i => i.TemplateId!.Value).ToHashSet();
        var categoryIds = inputs.Where(i => i.CategoryId != null).Select(i => i.CategoryId!.Value).ToHashSet();
        var departmentIds = inputs.Where(i => i.DepartmentId != null).Select(i => i.DepartmentId!.Value).ToHashSet();
        var typeIds = inputs.Where(i => i.TicketTypeId != null).Select(i => i.TicketTypeId!.Value).ToHashSet();

        // Filtering by tenant makes a record of another tenant missing from the result. In the
        // example above, if Q belongs to another tenant, one printer comes back against two ids
        // and the request is rejected.
        var printers = await db.Printers.AsNoTracking()
            .Where(p => p.TenantId == tenantId && printerIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.PrinterType, ct);
        var templates = await db.PrintTemplates.AsNoTracking()
            .Where(t => t.TenantId == tenantId && templateIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.TemplateType, ct);
        var categoryCount = await db.Categories.AsNoTracking()
            .CountAsync(c => c.TenantId == tenantId && categoryIds.Contains(c.Id), ct);
        var departmentCount = await db.Departments.AsNoTracking()
            .CountAsync(d => d.TenantId == tenantId && departmentIds.Contains(d.Id), ct);
        var typeCount = await db.TicketTypes.AsNoTracking()
            .CountAsync(t => t.TenantId == tenantId && typeIds.Contains(t.Id), ct);

        // Only existence is checked by count. Categories, departments and ticket types are not
        // loaded, because only their presence matters here.
        if (printers.Count != printerIds.Count || templates.Count != templateIds.Count ||
            categoryCount != categoryIds.Count || departmentCount != departmentIds.Count ||
            typeCount != typeIds.Count)
            throw Invalid("A target names a printer, template, category, department or ticket type that does not exist.");

        // A document prints tickets, so label printers and label templates are refused.
        if (printers.Values.Any(t => t == "Label"))
            throw Invalid("A label printer cannot print a ticket document.");
        // Printer and template types are compared as the exact text Label.
        if (templates.Values.Any(t => t == "Label"))
            throw Invalid("A label template cannot print a ticket document.");

        // Targets are created in request order, and one PrintDocumentTarget is made for each
        // input, duplicates included.
        return inputs.Select(i => PrintDocumentTarget.Create(tenantId, i.Destination, i.PrinterId, i.TemplateId,
            i.Copies, i.CategoryId, i.DepartmentId, i.TicketTypeId)).ToList();
    }

    /// <summary>
    /// The exception is returned, not thrown, so callers write throw Invalid(...) and the compiler
    /// sees that the branch ends.
    /// </summary>
    private static DomainException Invalid(string message) =>
        new("PRINT_DOCUMENT_TARGET_INVALID", message);

    /// <summary>Whether the system needs this document or a saved rule runs it. The rules'
    /// parameters are searched for the id as text rather than parsed.</summary>
    private async Task<bool> InUseAsync(PrintDocument document, CancellationToken ct)
    {
        // A document with a bootstrap key is needed by the system, so it counts as in use whatever
        // the rules say.
        if (document.BootstrapKey != null)
            return true;

        // Guid.ToString() gives the hyphenated form. Each ExecutePrintDocument rule's
        // ParametersJson is matched against it as a case-insensitive substring, so an id written
        // in upper case still counts.
        var id = document.Id.ToString();
        var parameters = await db.RuleActions.AsNoTracking()
            .Where(a => a.TenantId == tenant.TenantId && a.ActionType == "ExecutePrintDocument")
            .Select(a => a.ParametersJson)
            .ToListAsync(ct);
        return parameters.Any(json => json.Contains(id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Loads a batch of documents' printers, templates and categories in one round each,
    /// so listing the outlet's documents is not a query per row.</summary>
    private async Task<List<PrintDocumentDto>> MapAsync(List<PrintDocument> documents, CancellationToken ct)
    {
        // Each referenced kind is fetched in one query keyed by id. Targets then look their
        // records up in memory.
        var tenantId = tenant.TenantId;
        var targets = documents.SelectMany(d => d.Targets).ToList();

        var printerIds = targets.Where(t => t.PrinterId != null).Select(t => t.PrinterId!.Value).Distinct().ToList();
        var templateIds = targets.Where(t => t.TemplateId != null).Select(t => t.TemplateId!.Value).Distinct().ToList();
        var categoryIds = targets.Where(t => t.CategoryId != null).Select(t => t.CategoryId!.Value).Distinct().ToList();
        var departmentIds = targets.Where(t => t.DepartmentId != null).Select(t => t.DepartmentId!.Value).Distinct().ToList();
        var typeIds = targets.Where(t => t.TicketTypeId != null).Select(t => t.TicketTypeId!.Value).Distinct().ToList();

        // Only the columns the DTO needs are projected, and each dictionary is keyed by Id for the
        // per-target lookups below.
        var printers = await db.Printers.AsNoTracking()
            .Where(p => printerIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.BranchId })
            .ToDictionaryAsync(p => p.Id, ct);
        var templates = await db.PrintTemplates.AsNoTracking()
            .Where(t => templateIds.Contains(t.Id))
            .Select(t => new { t.Id, t.Name })
            .ToDictionaryAsync(t => t.Id, ct);
        var categories = await db.Categories.AsNoTracking()
            .Where(c => categoryIds.Contains(c.Id))
            .Select(c => new { c.Id, c.NameAr, c.NameEn })
            .ToDictionaryAsync(c => c.Id, ct);
        var departments = await db.Departments.AsNoTracking()
            .Where(d => departmentIds.Contains(d.Id))
            .Select(d => new { d.Id, d.NameAr, d.NameEn })
            .ToDictionaryAsync(d => d.Id, ct);
        var types = await db.TicketTypes.AsNoTracking()
            .Where(t => typeIds.Contains(t.Id))
            .Select(t => new { t.Id, t.NameAr, t.NameEn })
            .ToDictionaryAsync(t => t.Id, ct);

        // Which saved rules print each document, by scanning the rules' text for the id.
        var usedIds = await db.RuleActions.AsNoTracking()
            .Where(a => a.TenantId == tenantId && a.ActionType == "ExecutePrintDocument")
            .Select(a => a.ParametersJson)
            .ToListAsync(ct);

        // The in-use flag here follows the same rule as InUseAsync: a bootstrap key, or a rule's
        // parameters containing the id text. The rule scan runs once per batch rather than once
        // per document.
        return documents.Select(d => new PrintDocumentDto(
                d.Id, d.Name, d.Mode, d.IsActive,
                d.BootstrapKey,
                d.BootstrapKey != null || usedIds.Any(j => j.Contains(d.Id.ToString(), StringComparison.OrdinalIgnoreCase)),
                d.Targets.OrderBy(t => t.SortOrder).Select(t =>
                {
                    // A target with no printer id gets a null printer, so its name and branch in
                    // the DTO are null.
                    var printer = t.PrinterId == null ? null : printers.GetValueOrDefault(t.PrinterId.Value);
                    var template = t.TemplateId == null ? null : templates.GetValueOrDefault(t.TemplateId.Value);
                    var category = t.CategoryId == null ? null : categories.GetValueOrDefault(t.CategoryId.Value);
                    var department = t.DepartmentId == null ? null : departments.GetValueOrDefault(t.DepartmentId.Value);
                    var type = t.TicketTypeId == null ? null : types.GetValueOrDefault(t.TicketTypeId.Value);
                    // Wanted is true when a target refers to an id that the lookups did not
                    // return. A target that refers to nothing of a kind is not flagged for that
                    // kind.
                    var wanted = (t.PrinterId != null && printer == null) ||
                                 (t.TemplateId != null && template == null) ||
                                 (t.CategoryId != null && category == null) ||
                                 (t.DepartmentId != null && department == null) ||
                                 (t.TicketTypeId != null && type == null);

                    return new PrintDocumentTargetDto(
                        t.Id, t.SortOrder, t.Destination,
                        t.PrinterId, printer?.Name, printer?.BranchId,
                        t.TemplateId, template?.Name, t.Copies,
                        t.CategoryId, category?.NameAr, category?.NameEn,
                        t.DepartmentId, department?.NameAr, department?.NameEn,
                        t.TicketTypeId, type?.NameAr, type?.NameEn, wanted);
                }).ToList(), d.OncePerSale)).ToList();
    }

    /// <summary>A duplicate name is caught here so the person gets a message, not a database error.</summary>
    private async Task EnsureNameFreeAsync(string name, Guid? exceptId, CancellationToken ct)
    {
        // Names are compared after trimming, and a null name is checked as an empty string.
        var trimmed = (name ?? string.Empty).Trim();
        // With a null exceptId, as on create, d.Id != exceptId holds for every row, so all the
        // tenant's documents are compared. On update, the document itself is excluded.
        var taken = await db.PrintDocuments.AsNoTracking()
            .AnyAsync(d => d.TenantId == tenant.TenantId && d.Name == trimmed && d.Id != exceptId, ct);

        if (taken)
            throw new DomainException("PRINT_DOCUMENT_NAME_TAKEN",
                $"A print document named '{trimmed}' already exists.") { Details = new { name = trimmed } };
    }

    /// <summary>Saves the changes; a save that fails because another document already holds
    /// the name becomes a conflict, any other failure is rethrown.</summary>
    private async Task SaveNamedAsync(string name, Guid id, CancellationToken ct)
    {
        try
        {
            // EnsureNameFreeAsync ran before this save, but another request can take the same name
            // in between. A failed save is therefore checked again.
            await db.SaveChangesAsync(ct);
        }
        catch (Microsoft.EntityFrameworkCore.DbUpdateException)
        {
            var trimmed = (name ?? string.Empty).Trim();
            bool taken;
            try
            {
                // The re-check asks whether another document now holds the trimmed name. If so,
                // the failure is reported as a name conflict.
                taken = await db.PrintDocuments.AsNoTracking()
                    .AnyAsync(d => d.TenantId == tenant.TenantId && d.Name == trimmed && d.Id != id, ct);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // If the re-check itself fails, and not because of cancellation, the name is
                // treated as not taken. The original DbUpdateException is then rethrown instead of
                // the re-check's error.
                taken = false;
            }

            // This throw; rethrows the DbUpdateException caught by the outer catch, keeping its
            // stack trace.
            if (!taken)
                throw;

            throw new ConflictException("PRINT_DOCUMENT_NAME_TAKEN",
                $"A print document named '{trimmed}' already exists.") { Details = new { name = trimmed } };
        }
    }
}
