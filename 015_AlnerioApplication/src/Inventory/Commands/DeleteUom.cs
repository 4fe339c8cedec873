/*
 * Deletes a unit of measurement only if it exists for the current tenant and nothing still
 * references it. The unit is looked up by both id and tenant, so an id that belongs to another
 * tenant raises not-found instead of deleting anything. Three reference checks run one after
 * another before the removal. Changes are committed only when all three checks come back false.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Commands;

// The request record (carrying only the unit's id; inventory:manage, Inventory feature, audited) is
// declared in DeleteUomCommand.cs.

public class DeleteUomCommandHandler : IRequestHandler<DeleteUomCommand>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<DeleteUomCommandHandler> _logger;

    public DeleteUomCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<DeleteUomCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task Handle(DeleteUomCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Deleting UOM {UomId} for tenant {TenantId}", request.Id, _tenant.TenantId);

        var uom = await _db.UnitsOfMeasurement.FirstOrDefaultAsync(u => u.Id == request.Id && u.TenantId == _tenant.TenantId, ct);

        // A missing unit raises NotFoundException before any reference check runs.
        if (uom is null)
            throw new NotFoundException("UnitOfMeasurement", request.Id);

        // Dependency checks: used by InventoryItem (BaseUomId), ProductRecipe (UomId) or StockMovement (UomId)
        var usedByInventory = await _db.InventoryItems.AnyAsync(i => i.BaseUomId == request.Id && i.TenantId == _tenant.TenantId, ct);
        var usedByRecipe = await _db.ProductRecipes.AnyAsync(r => r.UomId == request.Id && r.TenantId == _tenant.TenantId, ct);
        var usedByMovement = await _db.StockMovements.AnyAsync(m => m.UomId == request.Id && m.TenantId == _tenant.TenantId, ct);

        // If even one check is true, the DomainException carries the code UOM_IN_USE and nothing
        // is removed or saved.
        if (usedByInventory || usedByRecipe || usedByMovement)
            throw new DomainException("UOM_IN_USE", "Cannot delete this unit of measurement because it is currently in use.");

        // Remove only marks the tracked entity for deletion. The row goes away when
        // SaveChangesAsync runs.
        _db.UnitsOfMeasurement.Remove(uom);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("UOM {UomId} deleted", uom.Id);
    }
}
