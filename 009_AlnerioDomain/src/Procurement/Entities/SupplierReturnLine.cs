using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Procurement.Entities;

/// <summary>
/// A line on a supplier return. Same shape as a sales line, read in the other
/// direction: it names the unit the head chose, the converted base quantity actually
/// issued from stock, the unit price as the supplier re-tagged it, and the resulting line
/// total that posts as the credit note. The carrying cost comes back in
/// <see cref="CarryingCost"/> once the issue has run, because that is what makes the
/// credit and the stock consistent and only the service layer reads the stock row.
/// </summary>
public class SupplierReturnLine : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid SupplierReturnId { get; private set; }

    public int LineNumber { get; private set; }

    public Guid InventoryItemId { get; private set; }

    /// <summary>The unit the quantity was keyed in against — the packaging the item was
    /// bought in, not necessarily the base unit it is stocked and reported in.</summary>
    public Guid UomId { get; private set; }

    /// <summary>Quantity in <see cref="UomId"/> exactly as the counter keyed it.</summary>
    public decimal Quantity { get; private set; }

    /// <summary>The same quantity multiplied through <see cref="UomId"/>'s ConversionFactor to
    /// base units. This is the figure that crosses into the inventory module.</summary>
    public decimal QuantityInBaseUnit { get; private set; }

    /// <summary>Unit price as the supplier re-tagged it on the returns slip, not the
    /// item's price list and not what the branch originally paid.</summary>
    public decimal UnitPrice { get; private set; }

    /// <summary>The line total. Posts as the line item.</summary>
    public decimal LineNet { get; private set; }

    /// <summary>The price preset actually applied to this line, kept as the bare tag
    /// (<c>Cost</c>, <c>Supply</c>, …) and never re-formatted for display.
    /// </summary>
    public string? PricePreset { get; private set; }

    /// <summary>The invoice line this credits back against, when the head named one.</summary>
    public Guid? PurchaseInvoiceLineId { get; private set; }

    /// <summary>BatchStock identifier of the bucket the stock was issued out of, copied
    /// from the inventory issue transaction once it has posted.</summary>
    public Guid? BatchStockId { get; private set; }

    /// <summary>Optional batch number carried straight through to the stock movement.</summary>
    public string? BatchNumber { get; private set; }

    /// <summary>Stock movement's expiry stamp, copied through.</summary>
    public DateTime? ExpiryDate { get; private set; }

    /// <summary>Newline-joined when the line carries serialised units (a phone, a SIM
    /// pack, …). Same encoding as <see cref="PurchaseInvoiceLine.SerialNumbers"/>.</summary>
    public string? SerialNumbers { get; private set; }

    /// <summary>The carrying cost the stock issue valued this line at. Zero until the
    /// inventory issue has run.</summary>
    public decimal CarryingCost { get; private set; }

    public IReadOnlyList<string> SerialNumberList =>
        string.IsNullOrEmpty(SerialNumbers)
            ? Array.Empty<string>()
            : SerialNumbers.Split('\n');

    private SupplierReturnLine() { }

    /// <summary>Why the parameter list is wide: every parameter here is an axis a reader
    /// must hold by position (price against line net, quantity against its base-unit
    /// twin) and the compiler cannot catch a swapped pair of decimals.</summary>
    internal static SupplierReturnLine Create(
        Guid tenantId,
        Guid supplierReturnId,
        int lineNumber,
        Guid inventoryItemId,
        Guid uomId,
        decimal quantity,
        decimal quantityInBaseUnit,
        decimal unitPrice,
        decimal lineNet,
        string? pricePreset,
        Guid? purchaseInvoiceLineId,
        IReadOnlyCollection<string>? serialNumbers)
    {
        if (inventoryItemId == Guid.Empty)
            throw new DomainException(
                "SUPPLIER_RETURN_LINE_ITEM_REQUIRED",
                "Each return line needs an item.");

        if (uomId == Guid.Empty)
            throw new DomainException(
                "SUPPLIER_RETURN_LINE_UOM_REQUIRED",
                "Each return line needs a unit.");

        // Both quantities must be positive on their own. The base quantity is not checked here
        // against Quantity times the unit factor, so the caller must keep the two consistent.
        if (quantity <= 0 || quantityInBaseUnit <= 0)
            throw new DomainException(
                "SUPPLIER_RETURN_LINE_QUANTITY_INVALID",
                "A return line's quantity must be positive.");

        // Zero price and zero line net are allowed, so a return can go back without credit. The
        // line net is not recomputed from quantity times price.
        if (unitPrice < 0 || lineNet < 0)
            throw new DomainException(
                "SUPPLIER_RETURN_LINE_PRICE_INVALID",
                "A return line's price cannot be negative.");

        return new SupplierReturnLine
        {
            TenantId = tenantId,
            SupplierReturnId = supplierReturnId,
            LineNumber = lineNumber,
            InventoryItemId = inventoryItemId,
            UomId = uomId,
            Quantity = quantity,
            QuantityInBaseUnit = quantityInBaseUnit,
            UnitPrice = unitPrice,
            LineNet = lineNet,
            PricePreset = pricePreset,
            PurchaseInvoiceLineId = purchaseInvoiceLineId,
            SerialNumbers = serialNumbers != null && serialNumbers.Count > 0
                ? string.Join('\n', serialNumbers.Select(s => s.Trim()))
                : null
        };
    }

    /// <summary>Records the stock issue the service layer posted on the return's behalf.
    /// Called once, after the issue transaction has closed, so a rollback leaves the
    /// line exactly as it was parsed from the request.</summary>
    public void RecordStock(decimal carryingCost, Guid? batchStockId, string? batchNumber, DateTime? expiryDate)
    {
        // Clamps a negative cost to zero rather than storing one: a negative carrying
        // cost reads as a credit the supplier owes the branch, which is not what a
        // return is.
        CarryingCost = decimal.Round(Math.Max(0m, carryingCost), 4, MidpointRounding.AwayFromZero);
        // The batch stock, batch number and expiry are overwritten on every call, not merged, so
        // calling this a second time replaces the first issue's details.
        BatchStockId = batchStockId;
        // A blank batch number is stored as null, the same rule as on the invoice line.
        BatchNumber = string.IsNullOrWhiteSpace(batchNumber) ? null : batchNumber.Trim();
        ExpiryDate = expiryDate;
    }
}
