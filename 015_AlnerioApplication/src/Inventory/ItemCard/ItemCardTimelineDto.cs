/*
 * Defines the labels an item card timeline uses to name stock movements, and the records that
 * carry an item's details and a ledger check result. Classify reads a StockMovement's Type first,
 * then narrows the label using ReferenceType or ReasonCode, and always returns one of the
 * constants below. The records are plain data holders with no logic of their own.
 */
using Alnerio.Domain.Inventory.Entities;

namespace Alnerio.Application.Inventory.ItemCard;

public static class ItemCardDocumentKinds
{
    public const string Sale = "Sale";
    public const string SaleReversal = "SaleReversal";
    public const string PurchaseOrder = "PurchaseOrder";
    public const string PurchaseInvoice = "PurchaseInvoice";
    public const string SupplierReturn = "SupplierReturn";
    public const string Receipt = "Receipt";
    public const string OpeningStock = "OpeningStock";
    public const string TransferOut = "TransferOut";
    public const string TransferIn = "TransferIn";
    public const string StockCount = "StockCount";
    public const string CustomerReturn = "CustomerReturn";
    public const string Rma = "Rma";
    public const string Reconciliation = "Reconciliation";
    public const string Waste = "Waste";
    public const string Destruction = "Destruction";
    public const string DailyReset = "DailyReset";
    public const string Adjustment = "Adjustment";
    public const string Other = "Other";

    /// <summary>
    /// String matches are case-sensitive, and any Type not listed falls to Other. For example, a
    /// "SaleReversal" that references "Reconciliation" but has a null ReferenceId stays
    /// SaleReversal rather than Rma.
    /// </summary>
    public static string Classify(StockMovement m) => m.Type switch
    {
        "SaleDeduction" => Sale,
        "SaleReversal" => m.ReferenceType == "Reconciliation" && m.ReferenceId is not null ? Rma : SaleReversal,
        "Receive" => m.ReferenceType switch
        {
            "PurchaseOrder" => PurchaseOrder,
            "PurchaseInvoice" => PurchaseInvoice,
            "CustomerReturn" => CustomerReturn,
            _ => m.ReasonCode == "OpeningStock" ? OpeningStock : Receipt
        },
        "TransferOut" => TransferOut,
        "TransferIn" => TransferIn,
        "Adjust" => m.ReferenceType switch
        {
            "StockCount" => StockCount,
            "Reconciliation" => Reconciliation,
            _ => Adjustment
        },
        "Waste" => m.ReasonCode switch
        {
            "Destruction" => Destruction,
            "DailyReset" => DailyReset,
            _ => Waste
        },
        "Issue" => m.ReferenceType == "SupplierReturn" ? SupplierReturn : Other,
        _ => Other
    };
}

public sealed record ItemCardItemDto(
    Guid Id,
    string Sku,
    string NameAr,
    string? NameEn,
    Guid BaseUomId,
    string BaseUnitName,
    string? BaseUnitNameAr,
    string TrackingMode,
    string CostingMethod);

/// <summary>
/// StoreId and StoreName have defaults, so callers may build a difference row without store
/// details.
/// </summary>
public sealed record ItemCardBranchDifferenceDto(
    Guid BranchId,
    string BranchName,
    decimal LedgerQuantity,
    decimal StockQuantity,
    decimal Difference,
    Guid StoreId = default,
    string StoreName = "");

public sealed record ItemCardLedgerCheckDto(
    string Status,
    List<ItemCardBranchDifferenceDto> Differences);
