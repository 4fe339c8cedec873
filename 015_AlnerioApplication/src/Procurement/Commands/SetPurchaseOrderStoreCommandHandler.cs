/*
 * Moves a tenant's purchase order to another store inside a database transaction and returns the
 * refreshed order. It reads the order's branch first, then resolves the target store for that
 * branch. Next it opens a transaction, locks the store and the order row, and reloads the order
 * with its lines. It applies the move, saves, commits, and builds the result through a separate
 * query.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Application.Procurement.Queries;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Procurement.Commands;

/// <summary>
/// Changes the next store of the whole order at once. <see cref="StoreId"/> constructs a branch
/// store receiving for the order's branch (which must have a default receiving store — rule 133);
/// <c>null</c> uses the default receiving store. Rewrites every line, recomputes branch stock and
/// the perpetual weighted average-cost ledger from line 1.
/// </summary>
public sealed partial record SetPurchaseOrderStoreCommand : IRequest<PurchaseOrderDto>;

public sealed class SetPurchaseOrderStoreCommandHandler
    : IRequestHandler<SetPurchaseOrderStoreCommand, PurchaseOrderDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ISender _sender;

    public SetPurchaseOrderStoreCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, ISender sender)
    {
        _tenant = tenant;
        _db = db;
        _sender = sender;
    }

    public async Task<PurchaseOrderDto> Handle(SetPurchaseOrderStoreCommand request, CancellationToken ct)
    {
        // The select casts BranchId to a nullable Guid, so a missing order or an order owned by
        // another tenant yields null and reaches the throw.
        var branchId = await _db.PurchaseOrders.AsNoTracking()
            .Where(p => p.Id == request.PurchaseOrderId && p.TenantId == _tenant.TenantId)
            .Select(p => (Guid?)p.BranchId)
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException(nameof(PurchaseOrder), request.PurchaseOrderId);

        // The store is resolved before the transaction opens, so a failed resolution leaves
        // nothing to roll back.
        var store = await StoreDirectory.ResolveAsync(
            _db, _tenant.TenantId, branchId, request.StoreId, ct);

        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        await StoreDirectory.LockForWriteAsync(_db, _tenant.TenantId, store, false, ct);

        // This writes ModifiedAt back unchanged. The UPDATE takes the order row inside the
        // transaction before it is reloaded below.
        await _db.PurchaseOrders
            .Where(p => p.Id == request.PurchaseOrderId && p.TenantId == _tenant.TenantId)
            .ExecuteUpdateAsync(p => p.SetProperty(x => x.ModifiedAt, x => x.ModifiedAt), ct);

        // The order is reloaded tracked, with its lines, after the locks are taken. The second
        // NotFound covers an order deleted since the first read.
        var po = await _db.PurchaseOrders
            .Include(p => p.Lines)
            .FirstOrDefaultAsync(p => p.Id == request.PurchaseOrderId && p.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(PurchaseOrder), request.PurchaseOrderId);

        var hasInvoice = await _db.PurchaseInvoices.AsNoTracking()
            .AnyAsync(i => i.PurchaseOrderId == po.Id && i.TenantId == _tenant.TenantId, ct);

        po.MoveToStore(store, hasInvoice);

        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // The result is queried only after commit, so the DTO reflects the saved state.
        return await _sender.Send(new GetPurchaseOrderQuery(po.Id), ct);
    }
}
