/*
 * Loads one modifier group matched on group id, product id and the current tenant, then overwrites
 * its editable fields with the request values and persists them in one save. A missing match stops
 * the handler with a not-found error before anything is changed.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Commands;

// The request record and its validator (catalog:edit, audited; max selections checked against min)
// are declared in UpdateModifierGroupCommand.cs.

public class UpdateModifierGroupCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db)
    : IRequestHandler<UpdateModifierGroupCommand, Unit>
{
    private readonly ICurrentTenantService _tenant = tenant;
    private readonly ITenantDbContext _db = db;

    public async Task<Unit> Handle(UpdateModifierGroupCommand request, CancellationToken ct)
    {
        // The product and tenant conditions mean an id that belongs to another product or tenant
        // is reported as not found rather than updated.
        var group = await _db.ProductModifierGroups
            .FirstOrDefaultAsync(g => g.Id == request.GroupId &&
                                      g.ProductId == request.ProductId &&
                                      g.TenantId == _tenant.TenantId, ct);
        if (group is null)
            throw new NotFoundException("ModifierGroup", request.GroupId);

        // Each field is replaced outright, so callers must resend current values for anything they
        // do not mean to change.
        group.NameAr = request.NameAr;
        group.NameEn = request.NameEn;
        group.IsRequired = request.IsRequired;
        group.AllowMultiple = request.AllowMultiple;
        group.MinSelections = request.MinSelections;
        group.MaxSelections = request.MaxSelections;
        group.SortOrder = request.SortOrder;

        // Writes the tracked changes to the loaded group in one call.
        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
