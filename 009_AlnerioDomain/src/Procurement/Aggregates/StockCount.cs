/*
 * Tracks a physical stock count for one store as it moves from InProgress through Submitted to
 * Approved, or to Cancelled. Create takes the branch and store from a validated StoreRef and
 * checks the count number and type. AddLine keeps at most one line per inventory item. Submit
 * needs at least one line, and Approve accepts only a submitted count and records who approved it
 * and when.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Domain.Inventory;

namespace Alnerio.Domain.Procurement.Aggregates;

public class StockCount : AggregateRoot, ITenantScoped
{
    private readonly List<StockCountLine> _lines = new();

    public Guid TenantId { get; set; }
    public string CountNumber { get; private set; } = string.Empty;
    public Guid BranchId { get; private set; }
    /// <summary>The store the physical count covers — independent of
    /// <c>BranchId</c> now that a branch can run several stores.</summary>
    public Guid StoreId { get; private set; }
    public string CountType { get; private set; } = "Full";
    public string Status { get; private set; } = "InProgress";
    public Guid CountedByUserId { get; private set; }
    public Guid? ApprovedByUserId { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public DateTime? SubmittedAt { get; private set; }
    public DateTime? ApprovedAt { get; private set; }
    public string? Notes { get; set; }
    public IReadOnlyList<StockCountLine> Lines => _lines.AsReadOnly();

    private StockCount() { }

    public static StockCount Create(
        Guid tenantId,
        string countNumber,
        StoreRef store,
        string countType,
        Guid countedByUserId,
        string? notes = null)
    {
        var scope = store.Require();
        if (string.IsNullOrWhiteSpace(countNumber))
            throw new DomainException("COUNT_NUMBER_REQUIRED", "Count number is required.");
        // Only "Full", "Cycle" and "Spot" pass. The comparison is exact and case-sensitive, so
        // "full" is rejected.
        if (countType != "Full" && countType != "Cycle" && countType != "Spot")
            throw new DomainException("COUNT_TYPE_INVALID", "Invalid count type: " + countType);

        return new StockCount
        {
            Id = Guid.NewGuid(),
            TenantId = tenantId,
            CountNumber = countNumber,
            BranchId = scope.BranchId,
            StoreId = scope.StoreId,
            CountType = countType,
            Status = "InProgress",
            CountedByUserId = countedByUserId,
            CreatedAt = DateTime.UtcNow,
            Notes = notes,
        };
    }

    public StockCountLine AddLine(Guid inventoryItemId, decimal systemQuantity, decimal physicalQuantity, string? notes = null)
    {
        if (Status != "InProgress") throw new DomainException("COUNT_NOT_IN_PROGRESS", "Can only add lines to in-progress counts.");

        // If the item already has a line, the new physical quantity and notes go to that line and
        // the same line is returned. The systemQuantity given on this call is not used, so the
        // line keeps its first system figure.
        var existing = _lines.FirstOrDefault(l => l.InventoryItemId == inventoryItemId);
        if (existing is not null) { existing.UpdatePhysicalQuantity(physicalQuantity, notes); return existing; }

        var line = StockCountLine.Create(TenantId, Id, inventoryItemId, systemQuantity, physicalQuantity, notes);
        _lines.Add(line);
        return line;
    }

    public void Submit()
    {
        if (Status != "InProgress") throw new DomainException("COUNT_NOT_IN_PROGRESS", "Only in-progress counts can be submitted.");
        if (_lines.Count == 0) throw new DomainException("COUNT_NO_LINES", "Cannot submit a count with no lines.");
        Status = "Submitted";
        SubmittedAt = DateTime.UtcNow;
    }

    public void Approve(Guid approvedByUserId)
    {
        if (Status != "Submitted") throw new DomainException("COUNT_NOT_SUBMITTED", "Only submitted counts can be approved.");
        Status = "Approved";
        ApprovedByUserId = approvedByUserId;
        ApprovedAt = DateTime.UtcNow;
    }

    public void Cancel()
    {
        // Every status except Approved can be cancelled, including an already cancelled count.
        // Lines and timestamps are left as they are.
        if (Status == "Approved") throw new DomainException("COUNT_ALREADY_APPROVED", "Cannot cancel an approved count.");
        Status = "Cancelled";
    }
}
