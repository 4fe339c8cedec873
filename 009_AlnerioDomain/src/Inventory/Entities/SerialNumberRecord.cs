/*
 * Tracks one serial-numbered unit of an inventory item: where it is, and whether it is Available,
 * Sold, written off or returned to the supplier. Each outgoing method (MarkSold, WriteOff,
 * ReturnToSupplier) requires Available and records the movement in IssuedMovementId.
 * MarkAvailable, Recover and Reenter bring a unit back to Available and clear that id. MoveTo
 * relocates only a unit that is Available.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using System;

namespace Alnerio.Domain.Inventory.Entities;

public class SerialNumberRecord : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid InventoryItemId { get; private set; }
    public string SerialNumber { get; private set; } = string.Empty;
    public Guid BranchId { get; private set; }
    public Guid StoreId { get; private set; }
    public string Status { get; private set; } = Statuses.Available;
    /// <summary>
    /// ReceivedMovementId holds the latest inbound movement. Reenter replaces it, while
    /// MarkAvailable and Recover keep the old one.
    /// </summary>
    public Guid ReceivedMovementId { get; private set; }
    /// <summary>
    /// Null whenever the unit is Available; otherwise it holds the movement that took the unit out.
    /// </summary>
    public Guid? IssuedMovementId { get; private set; }
    /// <summary>
    /// This property has a public setter, and Reenter overwrites it, even with null.
    /// </summary>
    public DateTime? WarrantyExpiryDate { get; set; }
    public DateTime CreatedAt { get; private set; }
    public uint RowVersion { get; set; }

    private SerialNumberRecord() { } // For EF

    public static SerialNumberRecord Create(
        Guid tenantId,
        Guid inventoryItemId,
        StoreRef store,
        string serialNumber,
        Guid receivedMovementId,
        Guid? id = null)
    {
        // Unlike the movement id, inventoryItemId is not checked for empty.
        var validatedStore = store.Require();
        if (string.IsNullOrWhiteSpace(serialNumber))
            throw new DomainException("SERIAL_NUMBER_REQUIRED", "Serial number is required.");
        if (receivedMovementId == Guid.Empty)
            throw new DomainException("SERIAL_MOVEMENT_REQUIRED", "Received movement ID is required.");

        var record = new SerialNumberRecord
        {
            TenantId = tenantId,
            InventoryItemId = inventoryItemId,
            BranchId = validatedStore.BranchId,
            StoreId = validatedStore.StoreId,
            SerialNumber = serialNumber,
            ReceivedMovementId = receivedMovementId,
            Status = Statuses.Available,
            CreatedAt = DateTime.UtcNow
        };
        if (id.HasValue) record.Id = id.Value;
        return record;
    }

    public void MarkSold(Guid issuedMovementId)
    {
        // The status is checked before the movement id, so a unit that is not available reports
        // that error even when the id is also empty.
        if (Status != Statuses.Available)
            throw new DomainException("SERIAL_NOT_AVAILABLE",
                $"Serial number {SerialNumber} is not available. Current status: {Status}.")
            { Details = new { SerialNumber, Status } };
        if (issuedMovementId == Guid.Empty)
            throw new DomainException("SERIAL_ISSUED_MOVEMENT_REQUIRED", "Issued movement ID is required.");

        Status = Statuses.Sold;
        IssuedMovementId = issuedMovementId;
    }

    public void MoveTo(StoreRef store)
    {
        // The store is validated before the status is checked, and the move leaves both movement
        // ids as they are.
        var validatedStore = store.Require();
        if (Status != Statuses.Available)
            throw new DomainException("SERIAL_NOT_AVAILABLE",
                $"Serial number {SerialNumber} is not available. Current status: {Status}.")
            { Details = new { SerialNumber, Status } };

        BranchId = validatedStore.BranchId;
        StoreId = validatedStore.StoreId;
    }

    public void WriteOff(Guid movementId)
    {
        if (Status != Statuses.Available)
            throw new DomainException("SERIAL_NOT_AVAILABLE",
                $"Serial number {SerialNumber} is not available. Current status: {Status}.")
            { Details = new { SerialNumber, Status } };
        if (movementId == Guid.Empty)
            throw new DomainException("SERIAL_ISSUED_MOVEMENT_REQUIRED", "Issued movement ID is required.");

        Status = Statuses.WrittenOff;
        IssuedMovementId = movementId;
    }

    public void ReturnToSupplier(Guid movementId)
    {
        if (Status != Statuses.Available)
            throw new DomainException("SERIAL_NOT_AVAILABLE",
                $"Serial number {SerialNumber} is not available. Current status: {Status}.")
            { Details = new { SerialNumber, Status } };
        if (movementId == Guid.Empty)
            throw new DomainException("SERIAL_ISSUED_MOVEMENT_REQUIRED", "Issued movement ID is required.");

        Status = Statuses.Returned;
        IssuedMovementId = movementId;
    }

    public void Reenter(StoreRef store, Guid receivedMovementId, DateTime? warrantyExpiryDate)
    {
        var validatedStore = store.Require();
        // A Returned unit may come back into any store, but a written-off unit only into a store
        // of the branch it was written off in. Sold or Available units are refused.
        if (Status != Statuses.Returned &&
            !(Status == Statuses.WrittenOff && BranchId == validatedStore.BranchId))
        {
            throw new DomainException("SERIAL_CANNOT_REENTER",
                $"Serial number {SerialNumber} cannot be received here. Current status: {Status}.")
            { Details = new { SerialNumber, Status } };
        }

        if (receivedMovementId == Guid.Empty)
            throw new DomainException("SERIAL_MOVEMENT_REQUIRED", "Received movement ID is required.");

        Status = Statuses.Available;
        BranchId = validatedStore.BranchId;
        StoreId = validatedStore.StoreId;
        ReceivedMovementId = receivedMovementId;
        IssuedMovementId = null;
        // The warranty expiry is replaced, so passing null clears a date that was set earlier.
        WarrantyExpiryDate = warrantyExpiryDate;
    }

    /// <summary>
    /// Restores a written-off unit where it is, keeping its branch, store and received movement.
    /// </summary>
    public void Recover()
    {
        if (Status != Statuses.WrittenOff)
            throw new DomainException("SERIAL_NOT_WRITTEN_OFF",
                $"Serial number {SerialNumber} is not written off. Current status: {Status}.")
            { Details = new { SerialNumber, Status } };

        Status = Statuses.Available;
        IssuedMovementId = null;
    }

    /// <summary>
    /// Brings a sold unit back into stock at the given store, which may be in any branch.
    /// </summary>
    public void MarkAvailable(StoreRef store)
    {
        var validatedStore = store.Require();
        if (Status != Statuses.Sold)
            throw new DomainException("SERIAL_NOT_SOLD",
                $"Serial number {SerialNumber} is not sold. Current status: {Status}.")
            { Details = new { SerialNumber, Status } };

        Status = Statuses.Available;
        IssuedMovementId = null;
        BranchId = validatedStore.BranchId;
        StoreId = validatedStore.StoreId;
    }

    public static class Statuses
    {
        public const string Available = "Available";
        public const string Sold = "Sold";
        /// <summary>
        /// Written-off units are stored with the text Damaged, and Status and its messages show
        /// that word.
        /// </summary>
        public const string WrittenOff = "Damaged";
        public const string Returned = "Returned";
    }
}
