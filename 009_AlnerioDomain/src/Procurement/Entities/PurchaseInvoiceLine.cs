namespace Alnerio.Domain.Procurement.Entities;

using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

/// <summary>
/// A purchase invoice line. Captures everything goods-receipt needs (quantity, free
/// bonus, cost, batch, expiry, serials) AND everything finance needs (the price as
/// entered, the per-line discount, and the line's net).
/// </summary>
public class PurchaseInvoiceLine : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid PurchaseInvoiceId { get; private set; }
    public int LineNumber { get; private set; }

    public Guid InventoryItemId { get; private set; }

    /// <summary>The unit the quantity is entered in (case, box, unit…).</summary>
    public Guid UomId { get; private set; }

    /// <summary>Quantity in the line's own unit. Multiplied by the unit factor to get
    /// the base-unit quantity that hits stock.</summary>
    public decimal Quantity { get; private set; }

    /// <summary>Free bonus units on top. They add to on-hand stock and dilute the unit
    /// cost, because the stock is there but the value is not.</summary>
    public decimal BonusQuantity { get; private set; }

    /// <summary>Unit price as the supplier quoted it, ex-VAT.</summary>
    public decimal UnitPrice { get; private set; }

    /// <summary>A discount on this line alone. The invoice header carries its own.</summary>
    public decimal LineDiscount { get; private set; }

    /// <summary>(Quantity × UnitPrice) − LineDiscount. What this line is worth, as the
    /// supplier billed it, before invoice-level discount and VAT.</summary>
    public decimal LineNet { get; private set; }

    /// <summary>LineNet divided by the stock received — bonus included on BOTH sides.
    /// This is what lands on the stock row and drives cost of sales.</summary>
    public decimal UnitCost { get; private set; }

    public string? BatchNumber { get; private set; }
    public DateTime? ExpiryDate { get; private set; }

    /// <summary>Newline-joined when the line carries serialised units (a phone, say).</summary>
    public string? SerialNumbers { get; private set; }

    /// <summary>Which purchase-order line this row fulfils, if the invoice was raised
    /// against an order. Null for a straight buy. This is what steers accepting the
    /// invoice into the order's own receipt record rather than a second one.</summary>
    public Guid? PurchaseOrderLineId { get; private set; }

    /// <summary>Quantity actually received into stock, already in base units
    /// (Quantity + BonusQuantity) × the unit's conversion factor. Recorded by the service
    /// layer once the goods receipt has posted; null until then.
    /// This is what a supplier return draws against — NOT the Quantity billed on the
    /// invoice. The two differ whenever a line bought in cartons was put away in units
    /// (Quantity=5 cartons but received = 5 × 12 = 60 units). Drawing the return against
    /// the carton count would let a return receive more back than left stock, which is
    /// the opposite of a correction.</summary>
    public decimal? ReceivedBaseQuantity { get; private set; }

    /// <summary>The received quantity, in base units, rounded to four decimal places.
    /// Records what actually landed rather than what the invoice asked for — a supplier
    /// ships what it ships.</summary>
    public void RecordReceivedBase(decimal baseQuantity)
    {
        // Rounds to four places half away from zero, so 59.99995 base units is stored as 60.0000
        // and 2.00004 as 2.0000. The value is taken as given and may differ from Quantity times
        // the factor.
        ReceivedBaseQuantity = decimal.Round(
            baseQuantity,
            4,
            MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Splits on the same newline the join in Create uses, so a serial that itself holds a newline
    /// would come back as two entries. Null and empty both give an empty list.
    /// </summary>
    public IReadOnlyList<string> SerialNumberList =>
        string.IsNullOrEmpty(SerialNumbers)
            ? Array.Empty<string>()
            : SerialNumbers.Split('\n');

    private PurchaseInvoiceLine() { }

    internal static PurchaseInvoiceLine Create(
        Guid tenantId,
        Guid purchaseInvoiceId,
        int lineNumber,
        Guid inventoryItemId,
        Guid uomId,
        decimal quantity,
        decimal bonusQuantity,
        decimal unitPrice,
        decimal lineDiscount,
        decimal lineNet,
        decimal unitCost,
        string? batchNumber,
        DateTime? expiryDate,
        IReadOnlyCollection<string>? serialNumbers,
        Guid? purchaseOrderLineId)
    {
        // Only the item and the unit are checked here. Quantity, price, discount and the figures
        // passed in for net and cost are stored as received, so their ranges rest with the caller.
        if (inventoryItemId == Guid.Empty)
            throw new DomainException(
                "PURCHASE_INVOICE_LINE_ITEM_REQUIRED",
                "Each line needs an item.");

        if (uomId == Guid.Empty)
            throw new DomainException(
                "PURCHASE_INVOICE_LINE_UOM_REQUIRED",
                "Each line needs a unit.");

        // LineNumber is whatever the caller passes, and the aggregate passes its line count plus
        // one, so numbering starts at 1.
        return new PurchaseInvoiceLine
        {
            TenantId = tenantId,
            PurchaseInvoiceId = purchaseInvoiceId,
            LineNumber = lineNumber,
            InventoryItemId = inventoryItemId,
            UomId = uomId,
            Quantity = quantity,
            BonusQuantity = bonusQuantity,
            UnitPrice = unitPrice,
            LineDiscount = lineDiscount,
            LineNet = lineNet,
            UnitCost = unitCost,
            BatchNumber = string.IsNullOrWhiteSpace(batchNumber) ? null : batchNumber.Trim(),
            ExpiryDate = expiryDate,
            SerialNumbers = serialNumbers != null && serialNumbers.Count > 0
                ? string.Join('\n', serialNumbers.Select(s => s.Trim()))
                : null,
            PurchaseOrderLineId = purchaseOrderLineId
        };
    }
}
