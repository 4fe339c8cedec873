using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Queries;

/// <summary>
/// Shared result of both serial listings, for scan-to-purchase and for sale.
/// </summary>
public record AvailableSerialDto(string SerialNumber, DateTime CreatedAt);

/// <summary>
/// "Add by scan": list the serials of an item for a purchase invoice,
/// optionally narrowed to a store and to one purchase invoice.
/// </summary>
public record ListAvailableSerialsQuery(
        Guid InventoryItemId, Guid BranchId,
        Guid? StoreId = null, Guid? PurchaseInvoiceId = null)
    : IRequest<List<AvailableSerialDto>>, IRequirePermission, IRequireFeature
{
    /// <summary>
    /// The scan listing needs inventory view rights, while the sell listing needs ticket creation
    /// rights.
    /// </summary>
    string IRequirePermission.RequiredPermission => "inventory:view";
    string IRequireFeature.RequiredFeature => "Inventory";
}

/// <summary>
/// "Sell" mode: list the serials of an item at a branch that can be sold.
/// </summary>
public record ListSellableSerialsQuery(Guid InventoryItemId, Guid BranchId)
    : IRequest<List<AvailableSerialDto>>, IRequirePermission, IRequireFeature
{
    string IRequirePermission.RequiredPermission => "pos:create_ticket";
    string IRequireFeature.RequiredFeature => "Inventory";
}

/// <summary>
/// Sell mode reuses the purchase listing loader with no store or invoice filter, so it covers every
/// store of the branch.
/// </summary>
public class ListSellableSerialsQueryHandler :
    IRequestHandler<ListSellableSerialsQuery, List<AvailableSerialDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public ListSellableSerialsQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public Task<List<AvailableSerialDto>> Handle(ListSellableSerialsQuery request, CancellationToken ct) =>
        ListAvailableSerialsQueryHandler.LoadAsync(
            _db, _tenant.TenantId, request.InventoryItemId, request.BranchId,
            storeId: null, ct,
            purchaseInvoiceId: null);
}
