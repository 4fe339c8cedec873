/*
 * Tracks a return-for-repair case for one serial-numbered unit along a fixed status path. Pending
 * becomes Approved, then InRepair, then Repaired. Scrapped can be reached from Approved or
 * InRepair, and Closed only from Repaired or Scrapped. Each transition method checks the current
 * Status and otherwise throws a DomainException that names it, so calls must follow this order.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using System;

namespace Alnerio.Domain.Inventory.Entities;

public class RmaRequest : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid SerialNumberRecordId { get; private set; }
    public string RmaNumber { get; private set; } = string.Empty;
    public Guid InventoryItemId { get; private set; }
    public Guid BranchId { get; private set; }
    public Guid StoreId { get; private set; }
    public string SerialNumber { get; private set; } = string.Empty;
    public Guid? CustomerReturnId { get; private set; }
    public string DefectDescription { get; private set; } = string.Empty;
    public string Status { get; private set; } = Statuses.Pending;
    public string? RepairNotes { get; private set; }
    /// <summary>
    /// The completing method sets Resolution to the literal text Repaired or Scrapped; before that
    /// it stays null.
    /// </summary>
    public string? Resolution { get; private set; }
    public Guid CreatedByUserId { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public DateTime? ApprovedAt { get; private set; }
    public DateTime? CompletedAt { get; private set; }
    public Guid? CompletedByUserId { get; private set; }

    private RmaRequest()
    {
    } // For EF

    public static RmaRequest Create(
        Guid tenantId,
        string rmaNumber,
        Guid serialNumberRecordId,
        Guid inventoryItemId,
        StoreRef store,
        string serialNumber,
        string defectDescription,
        Guid createdByUserId,
        Guid? customerReturnId = null)
    {
        var validatedStore = store.Require();
        // serialNumber and the linked ids are copied without checks. Only the RMA number and the
        // defect description must be non-blank.
        if (string.IsNullOrWhiteSpace(rmaNumber))
            throw new DomainException("RMA_NUMBER_REQUIRED", "RMA number is required.");

        if (string.IsNullOrWhiteSpace(defectDescription))
            throw new DomainException("RMA_DEFECT_REQUIRED",
                "Defect description is required.");

        return new RmaRequest
        {
            Id = Guid.NewGuid(),
            TenantId = tenantId,
            RmaNumber = rmaNumber,
            SerialNumberRecordId = serialNumberRecordId,
            InventoryItemId = inventoryItemId,
            BranchId = validatedStore.BranchId,
            StoreId = validatedStore.StoreId,
            SerialNumber = serialNumber,
            CustomerReturnId = customerReturnId,
            DefectDescription = defectDescription,
            Status = Statuses.Pending,
            CreatedByUserId = createdByUserId,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// The unit can move only between stores of its own branch. BranchId itself is never changed
    /// after Create.
    /// </summary>
    public void MoveToStore(StoreRef store)
    {
        var validatedStore = store.Require();
        if (validatedStore.BranchId != BranchId)
            throw new DomainException("STORE_NOT_IN_BRANCH", "This store belongs to another branch.");
        StoreId = validatedStore.StoreId;
    }

    public void Approve()
    {
        if (Status != Statuses.Pending)
            throw new DomainException("RMA_NOT_PENDING",
                $"Cannot approve RMA in {Status} status.");

        Status = Statuses.Approved;
        // ApprovedAt is the only timestamp Approve sets, and StartRepair records none.
        ApprovedAt = DateTime.UtcNow;
    }

    public void StartRepair()
    {
        if (Status != Statuses.Approved)
            throw new DomainException("RMA_NOT_APPROVED",
                $"Cannot start repair on RMA in {Status} status.");

        Status = Statuses.InRepair;
    }

    public void MarkRepaired(string repairNotes, Guid completedByUserId)
    {
        if (Status != Statuses.InRepair)
            throw new DomainException("RMA_NOT_IN_REPAIR",
                $"Cannot mark repaired on RMA in {Status} status.");

        Status = Statuses.Repaired;
        RepairNotes = repairNotes;
        // CompletedAt and CompletedByUserId are shared by both the repaired and the scrapped
        // outcomes.
        Resolution = "Repaired";
        CompletedAt = DateTime.UtcNow;
        CompletedByUserId = completedByUserId;
    }

    public void MarkScrapped(string reason, Guid completedByUserId)
    {
        // Scrapping is allowed from InRepair, or straight from Approved without any repair. A
        // Pending request must be approved first.
        if (Status != Statuses.InRepair && Status != Statuses.Approved)
            throw new DomainException("RMA_CANNOT_SCRAP",
                $"Cannot scrap RMA in {Status} status.");

        Status = Statuses.Scrapped;
        // The scrap reason goes into RepairNotes, which is still null here because MarkRepaired
        // cannot have run.
        RepairNotes = reason;
        Resolution = "Scrapped";
        CompletedAt = DateTime.UtcNow;
        CompletedByUserId = completedByUserId;
    }

    public void Close()
    {
        if (Status != Statuses.Repaired && Status != Statuses.Scrapped)
            throw new DomainException("RMA_NOT_COMPLETABLE",
                $"Cannot close RMA in {Status} status.");

        // Close records no time and no user; the completion fields set earlier remain.
        Status = Statuses.Closed;
    }

    /// <summary>
    /// Status holds these strings, and the error messages print them.
    /// </summary>
    public static class Statuses
    {
        public const string Pending = "Pending";
        public const string Approved = "Approved";
        public const string InRepair = "InRepair";
        public const string Repaired = "Repaired";
        public const string Scrapped = "Scrapped";
        public const string Closed = "Closed";
    }
}
