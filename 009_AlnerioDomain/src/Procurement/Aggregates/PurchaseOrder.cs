using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Domain.Inventory;

namespace Alnerio.Domain.Procurement.Aggregates;

/// <summary>
/// Aggregate for a purchase order. Status moves Draft, then Approved, then PartiallyReceived or
/// Received, then Closed. Cancelled can be reached from any state except Closed, Received or
/// Cancelled.
/// </summary>
public class PurchaseOrder : AggregateRoot, ITenantScoped
{
    private readonly List<PurchaseOrderLine> _lines = new();

    public Guid TenantId { get; set; }
    public string PoNumber { get; private set; } = string.Empty;
    public Guid SupplierId { get; private set; }

    /// <summary>Where this purchase expects the goods to land. The
    /// branch is fixed; the store may change afterward as long as
    /// nothing has been received against the PO
    /// (<see cref="MoveToStore"/>).</summary>
    public Guid BranchId { get; private set; }
    public Guid StoreId { get; private set; }
    public DateTime OrderDate { get; private set; }
    public DateTime? ExpectedDeliveryDate { get; private set; }
    public string Status { get; private set; } = Statuses.Draft;
    public string? Notes { get; private set; }
    public Guid CreatedByUserId { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public DateTime? ModifiedAt { get; private set; }
    public IReadOnlyList<PurchaseOrderLine> Lines => _lines.AsReadOnly();

    public static class Statuses
    {
        public const string Draft = "Draft";
        public const string Approved = "Approved";
        public const string PartiallyReceived = "PartiallyReceived";
        public const string Received = "Received";
        public const string Closed = "Closed";
        public const string Cancelled = "Cancelled";
    }

    private PurchaseOrder() { }

    /// <summary>
    /// The store is never assumed: it is passed in and validated through
    /// <c>StoreRef.Require</c>. The branch comes from that store.
    /// </summary>
    public static PurchaseOrder Create(
        Guid tenantId,
        string poNumber,
        Guid supplierId,
        StoreRef store,
        Guid createdByUserId,
        DateTime? expectedDeliveryDate = null,
        string? notes = null)
    {
        // Resolve the store before any other check, so an invalid store is reported first and the
        // branch always comes from the store itself.
        var scope = store.Require();
        if (string.IsNullOrWhiteSpace(poNumber))
            throw new DomainException("PO_NUMBER_REQUIRED", "Purchase order number is required.");
        if (supplierId == Guid.Empty)
            throw new DomainException("PO_SUPPLIER_REQUIRED", "Supplier is required.");
        if (createdByUserId == Guid.Empty)
            throw new DomainException("PO_CREATED_BY_REQUIRED", "Created by user is required.");

        // The order date and the creation time are both stamped here in UTC. The caller cannot
        // backdate either one.
        return new PurchaseOrder
        {
            TenantId = tenantId,
            PoNumber = poNumber,
            SupplierId = supplierId,
            BranchId = scope.BranchId,
            StoreId = scope.StoreId,
            CreatedByUserId = createdByUserId,
            Status = Statuses.Draft,
            OrderDate = DateTime.UtcNow,
            ExpectedDeliveryDate = expectedDeliveryDate,
            Notes = notes,
            CreatedAt = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// Points the purchase at another store of the same branch BEFORE
    /// anything has been received or invoiced. Once <c>QuantityReceived</c>
    /// is set on a line the receipts are already posted to this store —
    /// letting the store follow would split that stream across two
    /// locations.
    /// </summary>
    public void MoveToStore(StoreRef store, bool invoiced)
    {
        var scope = store.Require();
        // Moving the order to a store in another branch would change BranchId, which is fixed once
        // the order is created.
        if (scope.BranchId != this.BranchId)
            throw new DomainException("STORE_NOT_IN_BRANCH",
                "This store belongs to another branch.");
        // If the target is the current store, return without error and leave ModifiedAt untouched.
        // This holds even when goods were already received.
        if (StoreId == scope.StoreId) return;

        // Received goods (fully or partially) live in the existing
        // store's stream; an invoice written against it would then
        // disagree with a moved store.
        if (invoiced || _lines.Any(l => l.QuantityReceived > 0m))
            throw new DomainException("PO_STORE_LOCKED",
                "Goods were already received against this purchase order; its store can no longer change.");

        StoreId = scope.StoreId;
        ModifiedAt = DateTime.UtcNow;
    }

    public void AddLine(Guid inventoryItemId, decimal qty, Guid uomId, decimal unitCost)
    {
        // Once the order leaves Draft, its lines are frozen. This also blocks adding lines to an
        // approved order.
        if (Status != Statuses.Draft)
            throw new DomainException("PO_NOT_DRAFT", "Lines can only be added to a draft purchase order.");

        // Line numbers run from 1 and follow insertion order. Nothing removes lines here, so the
        // numbers stay dense.
        var lineNumber = _lines.Count + 1;
        var line = PurchaseOrderLine.Create(TenantId, Id, inventoryItemId, qty, uomId, unitCost, lineNumber);
        _lines.Add(line);
        ModifiedAt = DateTime.UtcNow;
    }

    public void Approve()
    {
        if (Status != Statuses.Draft)
            throw new DomainException("PO_APPROVE_NOT_DRAFT", "Only draft purchase orders can be approved.");
        // An approved order must have at least one line to receive against.
        if (_lines.Count == 0)
            throw new DomainException("PO_NO_LINES", "Purchase order must have at least one line to approve.");

        Status = Statuses.Approved;
        ModifiedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Works out the header status from the line statuses. Cancelled lines are ignored, so an order
    /// with two received lines and one cancelled line counts as Received.
    /// </summary>
    public void UpdateReceiveStatus()
    {
        var activeLines = _lines.Where(l => l.Status != "Cancelled").ToList();
        // If every line is cancelled, or there are no lines, return early. The status and
        // ModifiedAt stay as they were.
        if (activeLines.Count == 0)
            return;

        var allReceived = activeLines.All(l => l.Status == "Received");
        var anyReceived = activeLines.Any(l => l.Status == "Received" || l.Status == "PartiallyReceived");

        // If no active line has received anything, the status is left as it was.
        if (allReceived)
            Status = Statuses.Received;
        else if (anyReceived)
            Status = Statuses.PartiallyReceived;

        ModifiedAt = DateTime.UtcNow;
    }

    public void Close()
    {
        // Closing requires at least one receipt. An Approved order with no receipts can be
        // cancelled but not closed.
        if (Status != Statuses.Received && Status != Statuses.PartiallyReceived)
            throw new DomainException("PO_CANNOT_CLOSE", "Only received or partially received purchase orders can be closed.");

        Status = Statuses.Closed;
        ModifiedAt = DateTime.UtcNow;
    }

    public void Cancel()
    {
        if (Status == Statuses.Closed || Status == Statuses.Cancelled)
            throw new DomainException("PO_CANNOT_CANCEL", "Closed or already cancelled purchase orders cannot be cancelled.");

        // A partially received order can still be cancelled. Only lines that are not already
        // received get cancelled.
        if (Status == Statuses.Received)
            throw new DomainException("PO_RECEIVED_CANNOT_CANCEL", "Fully received purchase orders cannot be cancelled.");

        Status = Statuses.Cancelled;
        ModifiedAt = DateTime.UtcNow;

        foreach (var line in _lines)
        {
            // Received lines stay as they are, so stock that was already taken in keeps its line.
            if (line.Status != "Received")
                line.Cancel();
        }
    }
}
