/*
 * Removes a branch for the current tenant by deactivating it and its active stores rather than
 * deleting rows. The branch is loaded first, then a transaction is begun or joined and the
 * branch's active stores are locked before the guard queries run. If any guard finds blocking
 * data, a DomainException is thrown and nothing is saved. Otherwise stores and branch are
 * deactivated and saved in one SaveChangesAsync call.
 */
using FluentValidation;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Commands;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Inventory;
using Microsoft.EntityFrameworkCore;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.Shifts.Aggregates;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Identity.Commands;

/// <summary>
/// Deletes a branch by deactivating it together with its active stores inside a single transaction.
/// Refuses when the branch is the default branch, or when it still has a stock balance, an
/// <c>InProgress</c>/<c>Submitted</c> stock count, an open ticket, or an open shift.
/// </summary>
public class DeleteBranchCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    ILogger<DeleteBranchCommandHandler> logger) : IRequestHandler<DeleteBranchCommand>
{
    public async Task Handle(DeleteBranchCommand request, CancellationToken ct)
    {
        logger.LogInformation("Deleting branch {BranchId} for tenant {TenantId}", request.Id, tenant.TenantId);

        // Filtering on the tenant as well as the id makes a branch of another tenant surface as
        // NotFoundException.
        var branch = await db.Branches.FirstOrDefaultAsync(b => b.Id == request.Id
            && b.TenantId == tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(BranchEntity), request.Id);

        // This check runs before the transaction is started, so rejecting the default branch opens
        // and locks nothing.
        if (branch.IsDefault)
            throw new DomainException("BRANCH_IS_DEFAULT", "Cannot delete the default branch.");

        var transaction = await StoreTransactions.BeginOrJoinAsync(db, ct);

        try
        {
            // This untracked snapshot only supplies the stores to lock, and each is passed with a
            // false flag.
            var lockedStores = await db.Stores.AsNoTracking()
                .Where(s => s.BranchId == request.Id && s.TenantId == tenant.TenantId && s.IsActive)
                .ToListAsync(ct);

            // Locks are taken before the stock and count checks, so those reads happen while the
            // stores are held.
            await StoreDirectory.LockInOrderAsync(db, tenant.TenantId, lockedStores.Select(s => (StoreDirectory.RefOf(s), false)), ct);

            // Any nonzero balance counts: items at 5 and -2 give stock 2 and block deletion.
            var stock = await db.BranchStocks.AsNoTracking()
                .CountAsync(bs => bs.BranchId == request.Id && bs.TenantId == tenant.TenantId
                    && bs.CurrentStock != 0, ct);

            if (stock > 0)
                throw new DomainException("BRANCH_HAS_STOCK",
                    $"The branch still has a stock balance on {stock} item(s), negative balances included. Transfer or adjust them first.")
                { Details = new { BranchStocks = stock } };

            // Joining to Stores yields only the first matching store's name for the message, not
            // every open count.
            var store = await db.StockCounts.AsNoTracking()
                .Where(c => c.BranchId == request.Id && c.TenantId == tenant.TenantId
                    && (c.Status == "InProgress" || c.Status == "Submitted"))
                .Join(db.Stores, c => c.StoreId, s => s.Id, (c, s) => s.Name)
                .FirstOrDefaultAsync(ct);

            if (store is not null)
                throw new DomainException("STORE_HAS_OPEN_COUNT",
                    $"Store '{store}' is being counted. Approve or cancel the count first.")
                { Details = new { Store = store } };

            // Unlike the earlier queries, tickets and shifts are filtered by branch id only, not
            // by tenant.
            var tickets = await db.Tickets.AsNoTracking()
                .CountAsync(t => t.BranchId == request.Id
                    && t.State != "Closed" && t.State != "Voided", ct);

            if (tickets > 0)
                throw new DomainException("BRANCH_HAS_OPEN_TICKETS",
                    $"The branch has {tickets} open ticket(s). Close or void them first.")
                { Details = new { Tickets = tickets } };

            var hasShift = await db.Shifts.AsNoTracking()
                .AnyAsync(sh => sh.BranchId == request.Id
                    && sh.Status == "Open", ct);

            if (hasShift)
                throw new DomainException("BRANCH_HAS_OPEN_SHIFT", "The branch has an open shift. Close it first.");

            // Reloaded with tracking so that DeactivateWithBranch changes are picked up by
            // SaveChangesAsync.
            var stores = await db.Stores
                .Where(s => s.BranchId == request.Id && s.TenantId == tenant.TenantId && s.IsActive)
                .ToListAsync(ct);

            foreach (var activeStore in stores)
                activeStore.DeactivateWithBranch();

            branch.Deactivate();

            await db.SaveChangesAsync(ct);

            // When no transaction object is returned, the handler neither commits nor disposes
            // one.
            if (transaction is not null)
                await transaction.CommitAsync(ct);

            logger.LogInformation("Branch {BranchId} deactivated", request.Id);
        }
        finally
        {
            // Disposal runs even when a guard throws, so a transaction this handler began ends
            // without a commit.
            if (transaction is not null)
                await transaction.DisposeAsync();
        }
    }
}
