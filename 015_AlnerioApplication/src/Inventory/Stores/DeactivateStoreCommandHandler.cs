/*
 * Deactivates one of the current tenant's stores inside a transaction. It first switches the store
 * off with a single guarded bulk update, then checks for remaining stock and open counts. If
 * either check throws, the transaction is never committed, so the update is discarded. A store
 * that is already inactive is returned unchanged, and the selling store is refused.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Stores;

// The request record (branches:manage, audited) is declared in DeactivateStoreCommand.cs.

public sealed class DeactivateStoreCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db)
    : IRequestHandler<DeactivateStoreCommand, StoreDto>
{
    public async Task<StoreDto> Handle(DeactivateStoreCommand request, CancellationToken ct)
    {
        // The tenant filter makes another tenant's store look missing rather than forbidden.
        var store = await db.Stores.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == request.StoreId && s.TenantId == tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(Store), request.StoreId);

        await using var tx = await db.Database.BeginTransactionAsync(ct);

        var actor = tenant.UserId.ToString();
        // The WHERE clause lets the update touch only an active, non-selling store, so the count
        // is 1 on success and 0 otherwise.
        var sets = await db.Stores
            .Where(s => s.Id == store.Id && s.IsActive && !s.IsSellingStore)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.IsActive, false)
                .SetProperty(x => x.ModifiedAt, DateTime.UtcNow)
                .SetProperty(x => x.ModifiedBy, actor), ct);

        // Zero rows means the store is either already inactive or is the selling store, and the
        // re-read tells the two apart.
        if (sets == 0)
        {
            var now = await db.Stores.AsNoTracking().FirstAsync(s => s.Id == store.Id, ct);
            if (now.IsActive)
                throw new DomainException("STORE_IS_SELLING",
                    "The selling store cannot be deactivated. Make another store the selling store first.");

            // Deactivating an inactive store again is a no-op that returns its current state.
            return await StoreReader.ReadAsync(db, tenant.TenantId, store.Id, ct);
        }

        // Any nonzero stock blocks deactivation, negative balances included.
        var stockRows = await db.BranchStocks.AsNoTracking()
            .CountAsync(b => b.StoreId == store.Id && b.CurrentStock != 0, ct);
        if (stockRows > 0)
        {
            throw new DomainException("STORE_HAS_STOCK",
                    $"Store '{store.Name}' still holds {stockRows} item(s). Transfer or adjust them first.")
                { Details = new { store = store.Name, count = stockRows } };
        }

        var openCounts = await db.StockCounts.AsNoTracking().AnyAsync(c =>
            c.StoreId == store.Id &&
            (c.Status == "InProgress" || c.Status == "Submitted"), ct);
        if (openCounts)
        {
            throw new DomainException("STORE_HAS_OPEN_COUNT",
                    $"Store '{store.Name}' is being counted. Approve or cancel the count first.")
                { Details = new { store = store.Name } };
        }

        // Committing only after both checks pass keeps a rejected request from leaving the store
        // deactivated.
        await tx.CommitAsync(ct);

        return await StoreReader.ReadAsync(db, tenant.TenantId, store.Id, ct);
    }
}
