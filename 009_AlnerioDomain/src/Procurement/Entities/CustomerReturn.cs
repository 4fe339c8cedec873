/*
 * Records a customer's return of some quantity of one inventory item from a ticket's order line,
 * and moves it through a status lifecycle. Create validates the quantity and reason, resolves the
 * StoreRef into branch and store ids, and starts the return as "Pending". From "Pending", Approve
 * or Reject each succeed once. MarkProcessed only follows approval, and it stamps who processed
 * the return, when, and the stock movement it produced. MoveToStore can retarget the store later,
 * but only within the branch fixed at creation.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using Alnerio.Domain.Inventory;

namespace Alnerio.Domain.Procurement.Entities;

public sealed class CustomerReturn : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }

    public Guid TicketId { get; private set; }
    public Guid OrderLineId { get; private set; }
    public Guid InventoryItemId { get; private set; }
    public Guid BranchId { get; private set; }
    public Guid StoreId { get; private set; }
    public decimal QuantityReturned { get; private set; }
    public string ReasonCode { get; private set; } = string.Empty;
    /// <summary>
    /// Lifecycle value compared as exact strings: "Pending", "Approved", "Rejected" or "Processed".
    /// </summary>
    public string Status { get; private set; } = "Pending";
    public string? Notes { get; set; }
    public bool IsRestockable { get; set; }

    /// <summary>
    /// On a serialized or batch-tracked return, which unit is coming back.
    /// </summary>
    public string? OriginalSerialNumber { get; set; }
    public string? OriginalBatchNumber { get; set; }
    public Guid CreatedByUserId { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public DateTime? ProcessedAt { get; private set; }
    public Guid? ProcessedByUserId { get; private set; }
    public Guid? StockMovementId { get; private set; }

    /// <summary>
    /// Handover record: how and how much the till refunded at return time, when recorded.
    /// </summary>
    public string? RefundMethod { get; private set; }
    public decimal? RefundAmount { get; private set; }

    /// <summary>
    /// The RMA request behind this return, if any.
    /// </summary>
    public Guid? RmaRequestId { get; private set; }

    private CustomerReturn() { }

    public static CustomerReturn Create(
        Guid tenantId, Guid ticketId, Guid orderLineId, Guid inventoryItemId,
        Alnerio.Domain.Inventory.StoreRef store, decimal quantityReturned,
        string reasonCode, bool isRestockable, Guid createdByUserId, string? notes = null,
        string? originalSerialNumber = null, string? originalBatchNumber = null,
        string? refundMethod = null, decimal? refundAmount = null)
    {
        // Resolved before the quantity and reason checks. Only the resolved BranchId and StoreId
        // are kept on the return.
        var resolved = store.Require();

        // Zero and negatives are rejected; fractional quantities such as 0.5 pass.
        if (quantityReturned <= 0)
            throw new DomainException("RETURN_QUANTITY_INVALID", "Return quantity must be positive.");
        // Null, empty and whitespace-only reasons are all refused.
        if (string.IsNullOrWhiteSpace(reasonCode))
            throw new DomainException("RETURN_REASON_REQUIRED", "Return reason is required.");

        // The processing fields and RmaRequestId stay null until their own methods set them.
        return new CustomerReturn
        {
            Id = Guid.NewGuid(),
            TenantId = tenantId,
            TicketId = ticketId,
            OrderLineId = orderLineId,
            InventoryItemId = inventoryItemId,
            BranchId = resolved.BranchId,
            StoreId = resolved.StoreId,
            QuantityReturned = quantityReturned,
            ReasonCode = reasonCode,
            IsRestockable = isRestockable,
            Notes = notes,
            OriginalSerialNumber = originalSerialNumber,
            OriginalBatchNumber = originalBatchNumber,
            RefundMethod = refundMethod,
            RefundAmount = refundAmount,
            Status = "Pending",
            CreatedByUserId = createdByUserId,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void MoveToStore(StoreRef store)
    {
        var resolved = store.Require();
        // The branch is fixed at creation, so a store move works only within it. No status check
        // is made, so this works in any status.
        if (resolved.BranchId != BranchId)
            throw new DomainException("STORE_NOT_IN_BRANCH", "This store belongs to another branch.");
        StoreId = resolved.StoreId;
    }

    /// <summary>
    /// Links this return to the RMA request that asked for it.
    /// </summary>
    public void LinkRma(Guid rmaRequestId)
    {
        // Overwrites any earlier link, in any status.
        RmaRequestId = rmaRequestId;
    }

    public void Approve()
    {
        if (Status != "Pending")
            throw new DomainException("RETURN_NOT_PENDING", "Only pending returns can be approved.");
        Status = "Approved";
    }

    /// <summary>
    /// Rejects a pending return. Persisting the change is the caller's job — the
    /// aggregate only enforces the transition.
    /// </summary>
    public void Reject()
    {
        // Approve and Reject share this guard, so whichever runs first wins. A second call of
        // either throws RETURN_NOT_PENDING.
        if (Status != "Pending")
            throw new DomainException("RETURN_NOT_PENDING", "Only pending returns can be rejected.");
        Status = "Rejected";
    }

    public void MarkProcessed(Guid processedByUserId, Guid stockMovementId)
    {
        // Pending, rejected and already processed returns all fail here, so processing happens at
        // most once.
        if (Status != "Approved")
            throw new DomainException("RETURN_NOT_APPROVED", "Only approved returns can be processed.");
        Status = "Processed";
        ProcessedAt = DateTime.UtcNow;
        ProcessedByUserId = processedByUserId;
        StockMovementId = stockMovementId;
    }
}
