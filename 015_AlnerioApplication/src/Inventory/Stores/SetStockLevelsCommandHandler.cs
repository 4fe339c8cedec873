/*
 * Sets the minimum, maximum and reorder levels of one inventory item at one store of the current
 * tenant. It first checks, without tracking, that the store and the item exist for that tenant. It
 * then begins or joins a transaction, resolves the store for writing, gets or creates the item's
 * stock row, assigns the three levels, and saves.
 */
using Microsoft.EntityFrameworkCore;

using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Services;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Stores;

/// <summary>Handles <see cref="SetStockLevelsCommand"/>.</summary>
public sealed class SetStockLevelsCommandHandler : IRequestHandler<SetStockLevelsCommand, Unit>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public SetStockLevelsCommandHandler(ICurrentTenantService tenant, ITenantDbContext db)
    { _tenant = tenant; _db = db; }

    public async Task<Unit> Handle(SetStockLevelsCommand request, CancellationToken ct)
    {
        // Both lookups filter on the current tenant, so another tenant's store or item is reported
        // as not found.
        Store store = await _db.Stores.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == request.StoreId && s.TenantId == _tenant.TenantId, ct)
            ?? throw StoreDirectory.NotFound(request.StoreId);
        if (!await _db.InventoryItems.AnyAsync(i => i.Id == request.InventoryItemId && i.TenantId == _tenant.TenantId, ct))
            throw new NotFoundException(nameof(Domain.Inventory.Aggregates.InventoryItem), request.InventoryItemId);

        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? tx
            = await StoreTransactions.BeginOrJoinAsync(_db, ct);
        Domain.Inventory.StoreRef sr = await StoreDirectory.ResolveForWriteAsync(
            _db, _tenant.TenantId, store.BranchId, store.Id, ct);
        // Creates the stock row when the item has none yet at this store.
        BranchStock bs = await BatchLedger.GetOrCreateStockAsync(
            _db, _tenant.TenantId, sr, request.InventoryItemId, ct);
        bs.MinStockLevel = request.MinStockLevel;
        bs.MaxStockLevel = request.MaxStockLevel;
        bs.ReorderPoint = request.ReorderPoint;
        await _db.SaveChangesAsync(ct);
        // Commits only when BeginOrJoinAsync returned a transaction; with null, nothing is
        // committed here.
        if (tx is not null) await tx.CommitAsync(ct);
        return Unit.Value;
    }
}
