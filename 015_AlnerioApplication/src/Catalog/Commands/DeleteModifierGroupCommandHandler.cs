using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Commands;

/// <summary>
/// Hard-delete a modifier group and cascade-remove all child options
/// plus any PriceListEntry rows pinned to those options.
/// </summary>
public class DeleteModifierGroupCommandHandler
    : IRequestHandler<DeleteModifierGroupCommand, Unit>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public DeleteModifierGroupCommandHandler(
        ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<Unit> Handle(DeleteModifierGroupCommand request, CancellationToken ct)
    {
        // Matching on product and tenant as well means a group under another product or tenant
        // reports NotFound.
        var group = await _db.ProductModifierGroups.FirstOrDefaultAsync(
            g => g.Id == request.GroupId
              && g.ProductId == request.ProductId
              && g.TenantId == _tenant.TenantId,
            ct)
            ?? throw new NotFoundException("ModifierGroup", request.GroupId);

        // Options are loaded as entities so they can be tracked and removed in the same unit of
        // work.
        var options = await _db.ProductModifiers
            .Where(m => m.ModifierGroupId == group.Id && m.TenantId == _tenant.TenantId)
            .ToListAsync(ct);

        // Remove child options first so the FK doesn't fight.
        _db.ProductModifiers.RemoveRange(options);
        _db.ProductModifierGroups.Remove(group);

        // Also clear any stray price-ladder entries pointing at these
        // options — nothing else in the DB should reference them once
        // the group is gone, but being defensive beats gambling on a
        // fully populated FK chain.
        var optionIds = options.Select(o => o.Id).ToList();
        // If the group has no options, optionIds is empty, nothing matches, and no entries are
        // removed.
        var stray = _db.PriceListEntries;
        var strays = await stray
            .Where(e => optionIds.Contains(e.ModifierId))
            .ToListAsync(ct);
        stray.RemoveRange(strays);

        // A single save commits the options, the group and the price entries together.
        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
