using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Application.Settings.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Documents;

/// <summary>
/// Points a department at its dedicated receipt printer and, optionally, serves the kitchen-order
/// (<c>KitchenTicket</c>) document for that department to it too.
///
/// <para>The kitchen-orders decision is, for that printer, a head-section target on the kitchen
/// document (<see cref="SetDepartmentPrinterCommandHandler.SetKitchenSlipTargetAsync"/>):
/// <c>Destination = "DepartmentPrinter"</c> for the department, no category, no ticket type.</para>
/// </summary>
public partial record SetDepartmentPrinterCommand;

/// <summary>
/// Validates the printer, sets the department's receipt printer, and — when asked — points the
/// department's kitchen-order target at the department printer.
/// Idempotent: re-running lands the same result (a kitchen target already serving this
/// department with a live kitchen template, in the same place, is left alone).
/// </summary>
public class SetDepartmentPrinterCommandHandler(
    ITenantDbContext db,
    ICurrentTenantService tenant) : IRequestHandler<SetDepartmentPrinterCommand, DepartmentDto>
{
    public async Task<DepartmentDto> Handle(SetDepartmentPrinterCommand request, CancellationToken ct)
    {
        // Forcing the kitchen orders' destination is a deliberate per-document change — gated
        // by settings:manage.
        if (request.AlsoKitchenSlip && !tenant.HasPermission("settings:manage"))
        {
            throw new ForbiddenException(
                "Permission 'settings:manage' is required to print a department's kitchen orders on its printer.");
        }

        // Scoped by tenant, so a department of another tenant reads as not found.
        var department = await db.Departments
                             .FirstOrDefaultAsync(d => d.Id == request.DepartmentId
                                                    && d.TenantId == tenant.TenantId, ct)
                         ?? throw new NotFoundException("Department", request.DepartmentId);

        if (request.PrinterId is { } printerId)
        {
            // The printer must belong to this tenant, be active and be a receipt printer; a null
            // PrinterId skips the check.
            var printerValid = await db.Printers.AsNoTracking().AnyAsync(p =>
                p.Id == printerId
                && p.TenantId == tenant.TenantId
                && p.IsActive
                && p.PrinterType == "Receipt", ct);

            if (!printerValid)
            {
                throw new DomainException(
                    "DEPARTMENT_PRINTER_INVALID",
                    "A department's printer must be an active receipt printer.");
            }
        }

        // The default template wins, then the first by name, so repeated runs pick the same
        // layout.
        Guid? kitchenTemplateId = null;
        // A null printer only clears the receipt printer; no layout is looked up, so the
        // department's kitchen targets are removed below.
        if (request.AlsoKitchenSlip && request.PrinterId is { } destination)
        {
            // The operator's printer is the destination — only when there's a live kitchen
            // layout to print.
            kitchenTemplateId = await db.PrintTemplates.AsNoTracking()
                .Where(t => t.TenantId == tenant.TenantId
                            && t.TemplateType == "KitchenTicket"
                            && t.IsActive)
                .OrderByDescending(t => t.IsDefault)
                .ThenBy(t => t.Name)
                .Select(t => (Guid?)t.Id)
                .FirstOrDefaultAsync(ct)
                ?? throw new DomainException(
                    "DEPARTMENT_PRESET_NO_KITCHEN_TEMPLATE",
                    "Printing a department's kitchen orders on its printer needs an active kitchen ticket template.");
        }

        // Set only after all checks pass, so a failed validation leaves the department untouched.
        department.SetReceiptPrinter(request.PrinterId);

        if (request.AlsoKitchenSlip)
        {
            await SetKitchenSlipTargetAsync(department.Id, kitchenTemplateId, ct);
        }

        // Receipt printer and kitchen targets are saved together in one call.
        await db.SaveChangesAsync(ct);
        return await DepartmentProjection.ProjectOneAsync(db, tenant.TenantId, department, ct);
    }

    /// <summary>
    /// Collapses the kitchen document's targets for this department's printer into one
    /// whole-department target:
    ///   — an existing one (preferably one without category or ticket type) is kept, with its
    ///     template if that is still an active kitchen template, otherwise with the given one;
    ///   — if there is none, a fresh one is created with the given template;
    ///   — it takes the place of the department's first target, or goes last;
    ///   — without a template, the department's targets are removed.
    /// Targets are only written (and routing rewritten) when something changed.
    /// </summary>
    private async Task SetKitchenSlipTargetAsync(Guid departmentId, Guid? kitchenTemplate, CancellationToken ct)
    {
        var tenantId = tenant.TenantId;
        var (_, kitchenDoc, receiptDoc) = await PrintDocumentsBootstrap.EnsureDocumentsAsync(db, tenantId, ct);

        var targets = kitchenDoc.Targets.OrderBy(t => t.SortOrder).ToList();
        bool OwnsDepartment(PrintDocumentTarget t) =>
            t.Destination == "DepartmentPrinter" &&
            t.DepartmentId == departmentId;
        var ownDesired = targets.Where(OwnsDepartment).ToList();
        // Every other target of this department beyond the kept one is dropped, so the department
        // ends with a single kitchen target.
        var after = targets.Except(ownDesired).ToList();
        var changed = false;

        if (kitchenTemplate is { } templateId)
        {
            // A target with no category or ticket type is preferred so an existing
            // whole-department target is kept as is; otherwise the first owned one is widened.
            var retarget = ownDesired.FirstOrDefault(t => t.CategoryId is null && t.TicketTypeId is null)
                           ?? ownDesired.FirstOrDefault();
            if (retarget is null)
            {
                retarget = PrintDocumentTarget.Create(tenantId, "DepartmentPrinter", null, templateId, 1,
                    null, departmentId, null, null);
            }
            else
            {
                // An existing target keeps its own layout while that template is still an active
                // kitchen ticket of this tenant; only a missing or dead layout is replaced by the
                // chosen one.
                var owned = retarget.TemplateId is { } own &&
                            await db.PrintTemplates.AsNoTracking().AnyAsync(t =>
                                t.Id == own && t.TenantId == tenantId && t.IsActive &&
                                t.TemplateType == "KitchenTicket", ct);
                var layout = owned ? retarget.TemplateId.GetValueOrDefault() : templateId;

                if (retarget.CategoryId is not null || retarget.TicketTypeId is not null ||
                    retarget.TemplateId != layout)
                {
                    retarget.ServeWholeDepartment(layout);
                    changed = true;
                }
            }

            // Where the department's first target stood, otherwise last.
            var anchorFirst = ownDesired.Count > 0
                ? targets.IndexOf(ownDesired[0])
                : after.Count;

            // Math.Min caps the index, since removing the department's targets shortens the list
            // and the first one's old position can lie past its end.
            after.Insert(Math.Min(anchorFirst, after.Count), retarget);
        }

        // The comparison uses reference equality, so an unchanged order with the same target
        // objects and no field change skips both the write and the routing rewrite, keeping a
        // re-run a no-op.
        if (changed || after.Count != targets.Count ||
            !after.Zip(targets).All(p => p.First == p.Second))
        {
            PrintDocumentsBootstrap.SetTargets(db, kitchenDoc, after);
            // Diversions keep following the kitchen orders when the final destination moves.
            await PrinterRoutingProjection.RewriteAsync(db, tenantId, kitchenDoc, receiptDoc, ct);
        }
    }
}
