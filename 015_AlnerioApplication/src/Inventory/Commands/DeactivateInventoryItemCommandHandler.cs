/*
 * Deactivates one inventory item for the current tenant. It logs the request, loads the item
 * matching both the command Id and the tenant's Id, and calls the aggregate's Deactivate. It then
 * saves the context and logs success.
 */
using Alnerio.Mediation;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Inventory.Aggregates;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Commands;

public class DeactivateInventoryItemCommandHandler : IRequestHandler<DeactivateInventoryItemCommand, Unit>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<DeactivateInventoryItemCommandHandler> _logger;

    public DeactivateInventoryItemCommandHandler(ICurrentTenantService tenant, ITenantDbContext db,
        ILogger<DeactivateInventoryItemCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<Unit> Handle(DeactivateInventoryItemCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Deactivating inventory item {ItemId} for tenant {TenantId}", request.Id, _tenant.TenantId);

        // Filtering on TenantId as well as Id means an absent item, or one owned by another
        // tenant, raises NotFoundException instead of being changed.
        var item = await _db.InventoryItems.FirstOrDefaultAsync(i => i.Id == request.Id && i.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(InventoryItem), request.Id);

        item.Deactivate();
        // This save is what persists the changes Deactivate made to the loaded item.
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Inventory item {ItemId} deactivated", item.Id);
        return Unit.Value;
    }
}
