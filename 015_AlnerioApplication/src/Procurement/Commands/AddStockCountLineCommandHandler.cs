/*
 * Records a counted quantity for one inventory item on a tenant's stock count and returns the
 * refreshed count. It loads the count with its lines, reads the item's tracking mode and the
 * store's book stock, blocks counted increases on serial-tracked items, then hands the figures to
 * AddLine and saves.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Services;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Application.Procurement.Mapping;
using Alnerio.Mediation;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Domain.Procurement.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Commands;

public class AddStockCountLineCommandHandler : IRequestHandler<AddStockCountLineCommand, StockCountDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<AddStockCountLineCommandHandler> _logger;

    public AddStockCountLineCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<AddStockCountLineCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<StockCountDto> Handle(AddStockCountLineCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Adding/updating line for stock count {CountId} item {ItemId}", request.StockCountId, request.InventoryItemId);

        var count = await _db.StockCounts.Include(c => c.Lines)
            .FirstOrDefaultAsync(c => c.Id == request.StockCountId && c.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(StockCount), request.StockCountId);

        // Only the tracking mode is read, so a null mode also ends in NotFoundException through
        // the ?? throw.
        var item = await _db.InventoryItems
            .Where(i => i.Id == request.InventoryItemId && i.TenantId == _tenant.TenantId)
            .Select(i => i.TrackingMode)
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException(nameof(InventoryItem), request.InventoryItemId);

        // A missing branch stock row yields null, which the steps below use as an expected
        // quantity of 0.
        var expected = await _db.BranchStocks.AsNoTracking()
            .Where(bs => bs.StoreId == count.StoreId && bs.InventoryItemId == request.InventoryItemId && bs.TenantId == _tenant.TenantId)
            .Select(bs => (decimal?)bs.CurrentStock)
            .FirstOrDefaultAsync(ct);

        // Example: with expected 5, a physical 7 throws, while 5 or 3 passes; with no stock row,
        // any positive count throws.
        if (item == "Serial" && request.PhysicalQuantity > (expected ?? 0))
            throw SerialLedger.CountIncreaseNotAllowed();

        var line = count.AddLine(request.InventoryItemId, expected ?? 0, request.PhysicalQuantity, request.Notes);
        // An untracked line is added explicitly so SaveChanges inserts it; an already tracked one
        // is saved through change tracking.
        if (_db.Entry(line).State == EntityState.Detached) _db.StockCountLines.Add(line);
        await _db.SaveChangesAsync(ct);

        return await StockCountDtoMapper.BuildDto(_db, count, ct);
    }
}
