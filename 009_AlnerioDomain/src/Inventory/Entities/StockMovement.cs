/*
 * Builds one stock row per event through static factories: receive, sale deduction, sale reversal,
 * adjustment, waste, waste reversal, transfer out and in, and supplier return. Each factory first
 * resolves the store reference into branch and store ids, then runs ValidateCommon, then sets the
 * sign of Quantity and QuantityInBaseUnit by kind. Deductions, waste and supplier returns negate
 * positive input; receives and sale reversals keep it as given; adjustments and both transfer
 * halves store whatever sign the caller passed. CreatedAt always comes from the UTC clock at the
 * moment the row is built, not from the caller.
 */
namespace Alnerio.Domain.Inventory.Entities;

/// <summary>
/// A single immutable stock row. Append-only by design; reversals are new rows
/// with the opposite sign (<see cref="CreateReversal"/>).
/// </summary>
public class StockMovement : Common.Entity, Common.Interfaces.ITenantScoped
{
    public Guid TenantId { get; set; }
    /// <summary>
    /// Taken from the resolved store reference together with StoreId, so every row records both the
    /// branch and the store it belongs to.
    /// </summary>
    public Guid BranchId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid InventoryItemId { get; private set; }

    /// <summary>
    /// Always one of the fixed strings the factories write: Receive, SaleDeduction, SaleReversal,
    /// Adjust, Waste, TransferOut, TransferIn or Issue.
    /// </summary>
    public string Type { get; private set; } = string.Empty;
    /// <summary>
    /// Signed, in the unit named by UomId: positive rows add to on-hand stock and negative rows
    /// take from it.
    /// </summary>
    public decimal Quantity { get; private set; }

    public Guid UomId { get; private set; }
    /// <summary>
    /// The same amount in the item's base unit. ValidateCommon never checks it, so each factory
    /// stores it as the caller computed it, changing at most its sign.
    /// </summary>
    public decimal QuantityInBaseUnit { get; private set; }
    /// <summary>
    /// Stored as given by every factory and never negated; the supplier return passes a
    /// per-base-unit cost into it.
    /// </summary>
    public decimal CostPerUnit { get; private set; }

    public string? BatchNumber { get; private set; }
    public DateTime? ExpiryDate { get; private set; }

    public string? Reason { get; private set; }
    /// <summary>
    /// The movement's coded reason, where it has one: a waste, a restored waste, a supplier
    /// return, or a receive that was given one. Null for sale deductions, reversals,
    /// adjustments and transfers.
    /// </summary>
    public string? ReasonCode { get; private set; }
    /// <summary>
    /// Set when the item is kept by batch; BatchNumber and ExpiryDate are recorded alongside it so
    /// the row still names the lot.
    /// </summary>
    public Guid? BatchStockId { get; private set; }
    /// <summary>
    /// Together with ReferenceId this names the document behind the row; only CreateSupplierReturn
    /// fills it itself, with SupplierReturn, while every other factory takes the caller's value.
    /// </summary>
    public string? ReferenceType { get; private set; }
    public Guid? ReferenceId { get; private set; }

    public Guid CreatedByUserId { get; private set; }
    public DateTime CreatedAt { get; private set; }

    /// <summary>
    /// Private, so a row can only be built through the factories below, each of which applies its
    /// own sign rule.
    /// </summary>
    private StockMovement() { }

    /// <summary>
    /// Builds a pending (not-yet-persisted) receive movement.
    /// </summary>
    public static StockMovement CreateReceive(
        Guid tenantId,
        StoreRef store,
        Guid inventoryItemId,
        decimal quantity,
        Guid uomId,
        decimal quantityInBaseUnit,
        decimal costPerUnit,
        Guid createdByUserId,
        string? batchNumber = null,
        DateTime? expiryDate = null,
        Guid? batchStockId = null,
        string? referenceType = null,
        Guid? referenceId = null,
        Guid? id = null,
        string? reason = null,
        string? reasonCode = null)
    {
        // The store is resolved into branch and store ids before any quantity check runs.
        var s = store.Require();
        // The quantity must be above zero and is kept positive: receiving 5 boxes of 12 with a
        // base amount of 60 stores 5 and 60.
        ValidateCommon(quantity, uomId, inventoryItemId);
        var movement = new StockMovement
        {
            TenantId = tenantId,
            BranchId = s.BranchId,
            StoreId = s.StoreId,
            InventoryItemId = inventoryItemId,
            Type = "Receive",
            Quantity = quantity,
            UomId = uomId,
            QuantityInBaseUnit = quantityInBaseUnit,
            CostPerUnit = costPerUnit,
            CreatedByUserId = createdByUserId,
            BatchNumber = batchNumber,
            ExpiryDate = expiryDate,
            BatchStockId = batchStockId,
            ReferenceType = referenceType,
            ReferenceId = referenceId,
            Reason = reason,
            ReasonCode = reasonCode,
            CreatedAt = DateTime.UtcNow
        };
        // An explicit id replaces the one the entity already holds, so a caller can refer to the
        // row before it is saved.
        if (id.HasValue)
            movement.Id = id.Value;
        return movement;
    }

    /// <summary>
    /// A sale takes stock out. The caller passes a positive quantity, which ValidateCommon checks,
    /// and both amounts are then negated: 3 packs with a base amount of 30 are stored as -3 and
    /// -30.
    /// </summary>
    public static StockMovement CreateDeduction(
        Guid tenantId,
        StoreRef store,
        Guid inventoryItemId,
        decimal quantity,
        Guid uomId,
        decimal quantityInBaseUnit,
        decimal costPerUnit,
        Guid createdByUserId,
        Guid? batchStockId = null,
        string? referenceType = null,
        Guid? referenceId = null,
        string? batchNumber = null,
        DateTime? expiryDate = null)
    {
        var s = store.Require();
        ValidateCommon(quantity, uomId, inventoryItemId);
        return new StockMovement
        {
            TenantId = tenantId,
            BranchId = s.BranchId,
            StoreId = s.StoreId,
            InventoryItemId = inventoryItemId,
            Type = "SaleDeduction",
            Quantity = -quantity,
            UomId = uomId,
            QuantityInBaseUnit = -quantityInBaseUnit,
            CostPerUnit = costPerUnit,
            CreatedByUserId = createdByUserId,
            BatchStockId = batchStockId,
            BatchNumber = batchNumber,
            ExpiryDate = expiryDate,
            ReferenceType = referenceType,
            ReferenceId = referenceId,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Puts a sale's stock back: the same positive-quantity check, but both amounts are stored
    /// unnegated under the type SaleReversal.
    /// </summary>
    public static StockMovement CreateReversal(
        Guid tenantId,
        StoreRef store,
        Guid inventoryItemId,
        decimal quantity,
        Guid uomId,
        decimal quantityInBaseUnit,
        decimal costPerUnit,
        Guid createdByUserId,
        Guid? batchStockId = null,
        string? referenceType = null,
        Guid? referenceId = null,
        string? batchNumber = null,
        DateTime? expiryDate = null)
    {
        var s = store.Require();
        ValidateCommon(quantity, uomId, inventoryItemId);
        return new StockMovement
        {
            TenantId = tenantId,
            BranchId = s.BranchId,
            StoreId = s.StoreId,
            InventoryItemId = inventoryItemId,
            Type = "SaleReversal",
            Quantity = quantity,
            UomId = uomId,
            QuantityInBaseUnit = quantityInBaseUnit,
            CostPerUnit = costPerUnit,
            CreatedByUserId = createdByUserId,
            BatchStockId = batchStockId,
            BatchNumber = batchNumber,
            ExpiryDate = expiryDate,
            ReferenceType = referenceType,
            ReferenceId = referenceId,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// An adjustment. The sign is the caller's — a stocktake or a recount counts up as
    /// easily as down, so this does not force one; only the size must be non-zero.
    /// </summary>
    public static StockMovement CreateAdjustment(
        Guid tenantId,
        StoreRef store,
        Guid inventoryItemId,
        decimal quantity,
        Guid uomId,
        decimal quantityInBaseUnit,
        decimal costPerUnit,
        Guid createdByUserId,
        string? reason = null,
        string? referenceType = null,
        Guid? referenceId = null,
        Guid? batchStockId = null,
        string? batchNumber = null,
        DateTime? expiryDate = null)
    {
        var s = store.Require();
        // The check runs on the absolute value, so -4 and 4 both pass and only zero is refused;
        // the signed value is then stored unchanged.
        ValidateCommon(Math.Abs(quantity), uomId, inventoryItemId);
        return new StockMovement
        {
            TenantId = tenantId,
            BranchId = s.BranchId,
            StoreId = s.StoreId,
            InventoryItemId = inventoryItemId,
            Type = "Adjust",
            Quantity = quantity,
            UomId = uomId,
            QuantityInBaseUnit = quantityInBaseUnit,
            CostPerUnit = costPerUnit,
            CreatedByUserId = createdByUserId,
            Reason = reason,
            ReferenceType = referenceType,
            ReferenceId = referenceId,
            BatchStockId = batchStockId,
            BatchNumber = batchNumber,
            ExpiryDate = expiryDate,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>Always negative — waste takes stock out. The movement carries the
    /// reason text the caller typed (which may be blank) and the reason code; <see cref="Reason"/>
    /// is never invented here.</summary>
    public static StockMovement CreateWaste(
        Guid tenantId,
        StoreRef store,
        Guid inventoryItemId,
        decimal quantity,
        Guid uomId,
        decimal quantityInBaseUnit,
        decimal costPerUnit,
        Guid createdByUserId,
        string? reason = null,
        Guid? batchStockId = null,
        string? reasonCode = null,
        string? batchNumber = null,
        DateTime? expiryDate = null)
    {
        var s = store.Require();
        // A positive quantity is required and then negated along with the base amount: wasting 2
        // with a base amount of 2000 stores -2 and -2000.
        ValidateCommon(quantity, uomId, inventoryItemId);
        return new StockMovement
        {
            TenantId = tenantId,
            BranchId = s.BranchId,
            StoreId = s.StoreId,
            InventoryItemId = inventoryItemId,
            Type = "Waste",
            Quantity = -quantity,
            UomId = uomId,
            QuantityInBaseUnit = -quantityInBaseUnit,
            CostPerUnit = costPerUnit,
            CreatedByUserId = createdByUserId,
            Reason = reason,
            BatchStockId = batchStockId,
            BatchNumber = batchNumber,
            ExpiryDate = expiryDate,
            ReasonCode = reasonCode,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Takes a recorded waste's stock back at the cost it was written off — a positive
    /// movement that carries the waste's reason and reason code. The quantity is taken
    /// as already in base units. Type stays <c>Waste</c> though the quantity is positive.
    /// </summary>
    public static StockMovement CreateWasteReversal(
        Guid tenantId,
        StoreRef store,
        Guid inventoryItemId,
        decimal quantity,
        Guid uomId,
        decimal costPerUnit,
        Guid createdByUserId,
        string? reason,
        string? reasonCode,
        Guid? batchStockId = null,
        string? batchNumber = null,
        DateTime? expiryDate = null)
    {
        // Goes through CreateWaste so the reversal shares its store resolution, checks and fields.
        // The quantity doubles as the base amount, and CreateWaste negates both.
        var movement = CreateWaste(
            tenantId, store, inventoryItemId, quantity, uomId, quantity, costPerUnit,
            createdByUserId, reason, batchStockId, reasonCode, batchNumber, expiryDate);

        // Overwrites the negated values with the positive input, so a waste stored as -2 is
        // restored by a row of +2.
        movement.Quantity = quantity;
        movement.QuantityInBaseUnit = quantity;
        return movement;
    }

    /// <summary>
    /// Stock leaving this store for another — the source half of a transfer.
    /// <see cref="BranchId"/> is the source branch, so this movement, like every other,
    /// is one branch's stock.
    /// </summary>
    public static StockMovement CreateTransferOut(
        Guid tenantId,
        StoreRef store,
        Guid inventoryItemId,
        decimal quantity,
        Guid uomId,
        decimal quantityInBaseUnit,
        decimal costPerUnit,
        Guid createdByUserId,
        string? reason = null,
        string? referenceType = null,
        Guid? referenceId = null,
        Guid? batchStockId = null,
        string? batchNumber = null,
        DateTime? expiryDate = null)
    {
        var s = store.Require();
        // As with an adjustment, only the size is checked and the sign passes through unchanged,
        // so the caller's sign decides whether this row adds stock or removes it.
        ValidateCommon(Math.Abs(quantity), uomId, inventoryItemId);
        return new StockMovement
        {
            TenantId = tenantId,
            BranchId = s.BranchId,
            StoreId = s.StoreId,
            InventoryItemId = inventoryItemId,
            Type = "TransferOut",
            Quantity = quantity,
            UomId = uomId,
            QuantityInBaseUnit = quantityInBaseUnit,
            CostPerUnit = costPerUnit,
            CreatedByUserId = createdByUserId,
            Reason = reason,
            ReferenceType = referenceType,
            ReferenceId = referenceId,
            BatchStockId = batchStockId,
            BatchNumber = batchNumber,
            ExpiryDate = expiryDate,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>The transfer's counterpart — stock arriving at the destination store.</summary>
    public static StockMovement CreateTransferIn(
        Guid tenantId,
        StoreRef store,
        Guid inventoryItemId,
        decimal quantity,
        Guid uomId,
        decimal quantityInBaseUnit,
        decimal costPerUnit,
        Guid createdByUserId,
        string? reason = null,
        string? referenceType = null,
        Guid? referenceId = null,
        Guid? batchStockId = null,
        string? batchNumber = null,
        DateTime? expiryDate = null)
    {
        var s = store.Require();
        // The same absolute-value check as the outgoing half. Nothing here links the two rows; the
        // caller pairs them through the reference it passes.
        ValidateCommon(Math.Abs(quantity), uomId, inventoryItemId);
        return new StockMovement
        {
            TenantId = tenantId,
            BranchId = s.BranchId,
            StoreId = s.StoreId,
            InventoryItemId = inventoryItemId,
            Type = "TransferIn",
            Quantity = quantity,
            UomId = uomId,
            QuantityInBaseUnit = quantityInBaseUnit,
            CostPerUnit = costPerUnit,
            CreatedByUserId = createdByUserId,
            Reason = reason,
            ReferenceType = referenceType,
            ReferenceId = referenceId,
            BatchStockId = batchStockId,
            BatchNumber = batchNumber,
            ExpiryDate = expiryDate,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Stock going back to its supplier — a negative movement, so it lowers on-hand
    /// stock. It carries the supplier return's number as its reason and the return's
    /// coded reason, and references the supplier return. Its type is <c>Issue</c>, the
    /// same a store's issue has — a return takes stock away too.
    /// </summary>
    public static StockMovement CreateSupplierReturn(
        Guid tenantId,
        StoreRef store,
        Guid inventoryItemId,
        decimal quantity,
        Guid uomId,
        decimal quantityInBaseUnit,
        decimal costPerBaseUnit,
        Guid createdByUserId,
        Guid supplierReturnId,
        string number,
        string reasonCode,
        Guid? batchStockId = null,
        string? batchNumber = null,
        DateTime? expiryDate = null)
    {
        var s = store.Require();
        // A positive quantity is required and then negated, so returning 4 units stores -4;
        // costPerBaseUnit goes into CostPerUnit unchanged.
        ValidateCommon(quantity, uomId, inventoryItemId);
        return new StockMovement
        {
            TenantId = tenantId,
            BranchId = s.BranchId,
            StoreId = s.StoreId,
            InventoryItemId = inventoryItemId,
            Type = "Issue",
            Quantity = -quantity,
            UomId = uomId,
            QuantityInBaseUnit = -quantityInBaseUnit,
            CostPerUnit = costPerBaseUnit,
            CreatedByUserId = createdByUserId,
            Reason = number,
            ReasonCode = reasonCode,
            ReferenceType = "SupplierReturn",
            ReferenceId = supplierReturnId,
            BatchStockId = batchStockId,
            BatchNumber = batchNumber,
            ExpiryDate = expiryDate,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Every factory calls this. A zero or negative quantity, an empty unit id and an empty item id
    /// each throw a DomainException, checked in that order, so only the first rule that fails is
    /// reported.
    /// </summary>
    private static void ValidateCommon(decimal quantity, Guid uomId, Guid inventoryItemId)
    {
        if (quantity <= 0)
            throw new Common.DomainException("MOVEMENT_QUANTITY_INVALID", "Movement quantity must be positive.");
        if (uomId == Guid.Empty)
            throw new Common.DomainException("MOVEMENT_UOM_REQUIRED", "Unit of measurement is required.");
        if (inventoryItemId == Guid.Empty)
            throw new Common.DomainException("MOVEMENT_ITEM_REQUIRED", "Inventory item is required.");
    }
}
