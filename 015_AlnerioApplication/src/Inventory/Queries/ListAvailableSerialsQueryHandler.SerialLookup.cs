using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Queries;

public class ListAvailableSerialsQueryHandler : IRequestHandler<ListAvailableSerialsQuery, List<AvailableSerialDto>>
{
    /// <summary>
    /// Tenant id always comes from the current tenant service, never from the request.
    /// </summary>
    private ICurrentTenantService _tenant;
    private ITenantDbContext _db;

    public ListAvailableSerialsQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
        => (_tenant, _db) = (tenant, db);

    public Task<List<AvailableSerialDto>> Handle(ListAvailableSerialsQuery request, CancellationToken ct)
        => LoadAsync(_db, _tenant.TenantId, request.InventoryItemId, request.BranchId, request.StoreId,
            ct, request.PurchaseInvoiceId);

    /// <summary>
    /// Core lookup of available serials. Read-only. When no single selling store
    /// can be resolved, nothing is recommended.
    /// </summary>
    internal static async Task<List<AvailableSerialDto>> LoadAsync(
        ITenantDbContext db, Guid tenantId, Guid inventoryItemId, Guid branchId,
        Guid? storeId, CancellationToken ct, Guid? purchaseInvoiceId = null)
    {
        List<string>? delivered = null;
        if (purchaseInvoiceId is { } invoiceId)
        {
            // Checks tenant ownership first so a foreign or unknown invoice raises NotFound
            // instead of yielding an empty list.
            if (!await db.PurchaseInvoices.AsNoTracking()
                    .AnyAsync(i => i.Id == invoiceId && i.TenantId == tenantId, ct))
                throw new NotFoundException("PurchaseInvoice", invoiceId);

            // Delivered = scanned on a purchase line of that invoice.
            var lineSerials = await db.PurchaseInvoiceLines.AsNoTracking()
                .Where(l => l.PurchaseInvoiceId == invoiceId && l.TenantId == tenantId
                         && l.InventoryItemId == inventoryItemId)
                .Select(l => l.SerialNumbers)
                .ToListAsync(ct);
            // Each line stores its serials as one newline-separated text; null or empty entries
            // are skipped and duplicates across lines collapse.
            delivered = lineSerials.Where(t => !string.IsNullOrEmpty(t))
                .SelectMany(t => t.Split('\n'))
                .Distinct().ToList();
            // An invoice that exists but delivered none of this item's serials yields an empty
            // list rather than falling back to every available serial in the store.
            if (delivered.Count == 0) return [];
        }

        // Resolve store + query, then materialize ONCE with Take(500).
        var query = await AvailableInStoreAsync(db, tenantId, inventoryItemId, branchId, storeId, ct);
        if (query is null) return [];
        // The delivered list is translated into an IN filter, so only serials both scanned on the
        // invoice and still available in the store survive.
        if (delivered is not null) query = query.Where(s => delivered.Contains(s.SerialNumber));

        // Oldest records first, capped at 500 rows; anything beyond the cap is silently omitted.
        var list = await query.OrderBy(s => s.CreatedAt).Take(500).ToListAsync(ct);
        return list.Select(s => new AvailableSerialDto(s.SerialNumber, s.CreatedAt)).ToList();
    }

    /// Available serial register entries of an item in the (single) selling store.
    internal static async Task<IQueryable<SerialNumberRecord>?> AvailableInStoreAsync(
        ITenantDbContext db, Guid tenantId, Guid inventoryItemId, Guid branchId, Guid? storeId, CancellationToken ct)
    {
        if (storeId is { } named)
        {
            // A named store must exist in-tenant and sit in the document's branch.
            // Without this, a store id from another branch would silently yield
            // zero suggestions (the branch filter below "masks" the mismatch).
            var inStore = await db.Stores.AsNoTracking()
                .FirstOrDefaultAsync(s => s.Id == named && s.TenantId == tenantId, ct)
                ?? throw StoreDirectory.NotFound(named);
            // Throws rather than returning null, so a cross-branch store is reported instead of
            // looking like an empty store.
            if (inStore.BranchId != branchId)
                throw StoreDirectory.NotInBranch(inStore.Name);
        }
        var store = storeId ?? await StoreDirectory.SellingStoreIdAsync(db, tenantId, branchId, ct);
        // Null tells LoadAsync to return an empty list; an empty query would also return nothing
        // but hide the reason.
        if (store is null) return null; // no/ambiguous selling store: recommend nothing

        return db.SerialNumbers.AsNoTracking()
            .Where(s => s.TenantId == tenantId && s.InventoryItemId == inventoryItemId
                     && s.BranchId == branchId && s.StoreId == store.Value && s.Status == "Available");
    }
}
