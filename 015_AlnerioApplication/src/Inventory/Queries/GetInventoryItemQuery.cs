/*
 * Fetches one inventory item by id for the current tenant and returns it as a DTO. The query
 * record names the "Inventory" feature and "inventory:view" permission through explicit interface
 * members, and its handler does a read-only lookup and maps the entity field by field.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Queries;

// Gated by the Inventory license feature.
public record GetInventoryItemQuery(Guid Id) : IRequest<InventoryItemDto>, IRequireFeature, IRequirePermission
{
    string IRequireFeature.RequiredFeature => "Inventory";
    string IRequirePermission.RequiredPermission => "inventory:view";
}

public class GetInventoryItemQueryHandler : IRequestHandler<GetInventoryItemQuery, InventoryItemDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<GetInventoryItemQueryHandler> _logger;

    public GetInventoryItemQueryHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<GetInventoryItemQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<InventoryItemDto> Handle(GetInventoryItemQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Getting inventory item {ItemId}", request.Id);

        // Matching on both id and tenant makes an item owned by another tenant throw
        // NotFoundException, exactly as a missing id would. AsNoTracking fits because the entity
        // is only read and copied.
        var item = await _db.InventoryItems.AsNoTracking()
            .FirstOrDefaultAsync(i => i.Id == request.Id && i.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException("InventoryItem", request.Id);

        return new InventoryItemDto(
            item.Id,
            item.SKU ?? string.Empty,
            item.NameAr,
            item.NameEn,
            item.Description,
            item.CategoryId,
            item.TrackingMode,
            item.ItemType,
            item.BaseUomId,
            item.Barcode,
            item.AllowNegativeStock,
            item.IsActive,
            item.CostingMethod,
            item.WarrantyPeriodMonths);
    }
}
