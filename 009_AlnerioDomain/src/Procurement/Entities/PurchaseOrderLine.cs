using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Procurement.Entities;

/// <summary>
/// A line on a Purchase Order: what we intend to buy, in what quantity and at what cost.
/// Receiving against the PO records against these lines rather than the PO as a whole.
/// </summary>
public class PurchaseOrderLine : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid PurchaseOrderId { get; private set; }

    public Guid InventoryItemId { get; private set; }
    public decimal QuantityOrdered { get; private set; }
    public decimal QuantityReceived { get; private set; }
    public Guid UomId { get; private set; }
    public decimal UnitCost { get; private set; }

    public int LineNumber { get; private set; }

    public string Status { get; private set; } = Statuses.Pending;

    private PurchaseOrderLine()
    {
    }

    public static PurchaseOrderLine Create(
        Guid tenantId,
        Guid purchaseOrderId,
        Guid inventoryItemId,
        decimal quantityOrdered,
        Guid uomId,
        decimal unitCost,
        int lineNumber)
    {
        if (inventoryItemId == Guid.Empty)
            throw new DomainException("PO_LINE_ITEM_REQUIRED", "Inventory item is required.");

        // Zero is refused along with negatives. ReceiveQuantity compares against this figure, so a
        // zero order would be complete before anything arrived.
        if (quantityOrdered <= 0)
            throw new DomainException(
                "PO_LINE_QUANTITY_INVALID",
                "Quantity ordered must be positive.");

        if (uomId == Guid.Empty)
            throw new DomainException("PO_LINE_UOM_REQUIRED", "Unit of measurement is required.");

        // Zero cost is allowed, for free goods, but a negative cost is not.
        if (unitCost < 0)
            throw new DomainException("PO_LINE_COST_NEGATIVE", "Unit cost cannot be negative.");

        return new PurchaseOrderLine
        {
            TenantId = tenantId,
            PurchaseOrderId = purchaseOrderId,
            InventoryItemId = inventoryItemId,
            QuantityOrdered = quantityOrdered,
            QuantityReceived = 0,
            UomId = uomId,
            UnitCost = unitCost,
            LineNumber = lineNumber,
            Status = Statuses.Pending
        };
    }

    /// <summary>
    /// Records a receipt against this line. Never lets the received total drift above the
    /// ordered quantity — over-supply is a supplier problem and a stock-take problem, not
    /// something to quietly absorb into a record that already said "complete".
    /// </summary>
    public void ReceiveQuantity(decimal qty)
    {
        // Zero is refused, so a receipt always moves the line forward and its status never goes
        // backwards.
        if (qty <= 0)
            throw new DomainException(
                "PO_LINE_RECEIVE_INVALID",
                "Receive quantity must be positive.");

        // A cancelled line refuses any more receipts, even when part of it had already been
        // received before the cancel.
        if (Status == Statuses.Cancelled)
            throw new DomainException(
                "PO_LINE_CANCELLED",
                "Cannot receive against a cancelled line.");

        // An exact fill passes the check: ordered 10, received 7 and qty 3 reaches 10 and marks
        // the line Received. Qty 4 throws, and QuantityReceived stays at 7.
        if (QuantityReceived + qty > QuantityOrdered)
            throw new DomainException(
                "PO_LINE_OVER_RECEIVE",
                $"Receiving {qty} would exceed ordered quantity of {QuantityOrdered}. Already received: {QuantityReceived}.")
            {
                Details = new
                {
                    Requested = qty,
                    Ordered = QuantityOrdered,
                    AlreadyReceived = QuantityReceived
                }
            };

        QuantityReceived += qty;

        // The comparison uses >= while the check above keeps the total at or below the ordered
        // quantity, so in practice only equality reaches Received.
        Status = QuantityReceived >= QuantityOrdered
            ? Statuses.Received
            : Statuses.PartiallyReceived;
    }

    public void Cancel()
    {
        // Only a fully received line is blocked. A partly received line can be cancelled, and
        // cancelling a line that is already cancelled just sets the same status again.
        if (Status == Statuses.Received)
            throw new DomainException(
                "PO_LINE_ALREADY_RECEIVED",
                "Cannot cancel a fully received line.");

        Status = Statuses.Cancelled;
    }

    public static class Statuses
    {
        public const string Pending = "Pending";
        public const string PartiallyReceived = "PartiallyReceived";
        public const string Received = "Received";
        public const string Cancelled = "Cancelled";
    }
}
