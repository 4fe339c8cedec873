/*
 * Deletes one modifier option from a product's modifier group in the current tenant, together with
 * the price list entries that point at it. It first confirms the group exists, then loads the
 * option, marks the option and its price entries for removal, and commits both in a single
 * SaveChangesAsync call.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Entities;
using Alnerio.Domain.Catalog.Pricing;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Commands;

public class DeleteModifierOptionCommandHandler : IRequestHandler<DeleteModifierOptionCommand, Unit>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public DeleteModifierOptionCommandHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<Unit> Handle(DeleteModifierOptionCommand request, CancellationToken ct)
    {
        // The option lookup below matches on group and tenant but not on product, so this check is
        // what ties the group to the requested ProductId. A group that belongs to another product
        // ends in NotFound.
        var groupExists = await _db.ProductModifierGroups
            .AsNoTracking()
            .AnyAsync(g => g.Id == request.GroupId
                          && g.ProductId == request.ProductId
                          && g.TenantId == _tenant.TenantId, ct);
        if (!groupExists)
            throw new NotFoundException("ModifierGroup", request.GroupId);

        var option = await _db.ProductModifiers
            .FirstOrDefaultAsync(m => m.Id == request.ModifierId
                                    && m.ModifierGroupId == request.GroupId
                                    && m.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException("Modifier", request.ModifierId);

        _db.ProductModifiers.Remove(option);
        
        // Cascade-delete price list entries for this modifier
        var priceListEntries = await _db.PriceListEntries
            .Where(e => e.ModifierId == option.Id)
            .ToListAsync(ct);
        _db.PriceListEntries.RemoveRange(priceListEntries);
        
        // Nothing is written until this point, so a failure in either lookup leaves the option and
        // its price entries untouched.
        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
