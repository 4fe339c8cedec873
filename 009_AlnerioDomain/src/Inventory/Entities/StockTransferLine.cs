namespace Alnerio.Domain.Inventory.Entities;

/// <summary>
/// One line of a stock transfer: an item, the quantity moved and, for an item kept by
/// batch, the source store's batch it was drawn from.
/// </summary>
public class StockTransferLine : Common.Entity, Common.Interfaces.ITenantScoped
{
    public Guid TenantId { get; set; }

    public Guid StockTransferId { get; private set; }
    public int SortOrder { get; private set; }

    public Guid InventoryItemId { get; private set; }

    public Guid UomId { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal QuantityInBaseUnit { get; private set; }

    /// <summary>
    /// The source store's batch the quantity was drawn from. Null for an item that is not
    /// kept by batch.
    /// </summary>
    public Guid? BatchStockId { get; private set; }

    /// <summary>
    /// The source batch's number, recorded on confirm, so a transfer keeps saying which
    /// lot left.
    /// </summary>
    public string? BatchNumber { get; private set; }
    public DateTime? ExpiryDate { get; private set; }

    /// <summary>
    /// The units being moved, one per line, joined by <c>\n</c> — the same column
    /// convention a receipt line uses.
    /// </summary>
    public string? SerialNumbers { get; private set; }

    /// <summary>
    /// The cost this line's stock carried out of the source store, recorded on confirm,
    /// never negative and rounded to four decimals.
    /// </summary>
    public decimal CarryingCost { get; private set; }

    /// <summary>
    /// The units as a list; empty when the line names none.
    /// </summary>
    public IReadOnlyList<string> SerialNumberList =>
        string.IsNullOrEmpty(SerialNumbers) ? Array.Empty<string>() : SerialNumbers.Split('\n');

    /// <summary>
    /// Parameterless and private, so outside code gets a line only through Create.
    /// </summary>
    private StockTransferLine() { }

    /// <summary>
    /// Internal, so code outside the domain assembly adds lines through StockTransfer.AddLine,
    /// which sets the sort order.
    /// </summary>
    internal static StockTransferLine Create(
        Guid tenantId,
        Guid stockTransferId,
        int sortOrder,
        Guid inventoryItemId,
        Guid uomId,
        decimal quantity,
        decimal quantityInBaseUnit,
        Guid? batchStockId,
        IReadOnlyCollection<string> serialNumbers)
    {
        if (inventoryItemId == Guid.Empty)
            throw new Common.DomainException("TRANSFER_LINE_ITEM_REQUIRED", "Each transfer line needs an item.");
        if (uomId == Guid.Empty)
            throw new Common.DomainException("TRANSFER_LINE_UOM_REQUIRED", "Each transfer line needs a unit.");
        // A transfer line moves something, so a zero or negative amount is refused here,
        // the way a receipt line does.
        if (quantity <= 0 || quantityInBaseUnit <= 0)
            throw new Common.DomainException("TRANSFER_LINE_QUANTITY_INVALID", "A transfer line's quantity must be positive.");

        return new StockTransferLine
        {
            TenantId = tenantId,
            StockTransferId = stockTransferId,
            SortOrder = sortOrder,
            InventoryItemId = inventoryItemId,
            UomId = uomId,
            Quantity = quantity,
            QuantityInBaseUnit = quantityInBaseUnit,
            BatchStockId = batchStockId,
            SerialNumbers = serialNumbers is { Count: > 0 }
                // Joined the way a receipt line's serial numbers are held, so the
                // receiving branch can record exactly the units that were sent.
                ? string.Join('\n', serialNumbers.Select(s => s.Trim()))
                : null,
        };
    }

    /// <summary>
    /// Records what confirming decided: the line's carrying cost, and the source batch's
    /// number and expiry.
    /// </summary>
    /// <param name="carryingCost">What the source store had charged against the line's stock;
    /// clamped at zero and rounded to four decimals.</param>
    /// <param name="batchNumber">The source batch's number; blank is stored as null.</param>
    public void RecordStock(decimal carryingCost, string? batchNumber, DateTime? expiryDate)
    {
        // The value is clamped before it is rounded: -1.5 becomes 0, and 2.00005 becomes 2.0001
        // because midpoints round away from zero.
        CarryingCost = Math.Round(Math.Max(0m, carryingCost), 4, MidpointRounding.AwayFromZero);
        // Blank and whitespace-only numbers become null, so "no batch" has a single stored form.
        BatchNumber = string.IsNullOrWhiteSpace(batchNumber) ? null : batchNumber.Trim();
        ExpiryDate = expiryDate;
    }
}
