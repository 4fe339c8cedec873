/*
 * Overwrites one modifier option's names, price adjustment and sort order within the current
 * tenant. The group is checked against the product and tenant before the modifier is loaded and
 * saved, and a miss at either step raises NotFoundException.
 */
using FluentValidation;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Commands;

public class UpdateModifierOptionCommandHandler : IRequestHandler<UpdateModifierOptionCommand, Unit>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public UpdateModifierOptionCommandHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant; _db = db;
    }

    public async Task<Unit> Handle(UpdateModifierOptionCommand request, CancellationToken ct)
    {
        // This is an existence check only, so the group row is never loaded or tracked.
        var group = await _db.ProductModifierGroups.AsNoTracking()
            .AnyAsync(g => g.Id == request.GroupId
                && g.ProductId == request.ProductId
                && g.TenantId == _tenant.TenantId, ct);
        if (!group) throw new NotFoundException("ModifierGroup", request.GroupId);

        // The modifier is loaded without AsNoTracking, so the context tracks it. That lets
        // SaveChangesAsync persist the property assignments below.
        var m = await _db.ProductModifiers.FirstOrDefaultAsync(
            x => x.Id == request.ModifierId
                && x.ModifierGroupId == request.GroupId
                && x.TenantId == _tenant.TenantId, ct);
        if (m is null) throw new NotFoundException("Modifier", request.ModifierId);

        // Every editable field is replaced with the request's value, not merged with the old one.
        m.NameAr = request.NameAr;
        m.NameEn = request.NameEn;
        m.PriceAdjustment = request.PriceAdjustment;
        m.SortOrder = request.SortOrder;

        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
