/*
 * Records a recall of a manufacturer lot for one tenant. Create checks the lot number and reason,
 * then stamps who started the recall and the current UTC time. Resolve moves the recall from
 * Active to Resolved once, recording who closed it, when and why. Status holds one of the strings
 * in the nested Statuses class.
 */
namespace Alnerio.Domain.Inventory.Entities;

using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using System;

public class BatchRecall : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public string LotNumber { get; private set; } = string.Empty;
    public string? ManufacturerName { get; private set; }
    public string Reason { get; private set; } = string.Empty;
    /// <summary>
    /// Starts as the same text as Statuses.Active, so an instance built by the private constructor
    /// already reads as active.
    /// </summary>
    public string Status { get; private set; } = "Active";
    public int AffectedBatchCount { get; private set; }
    public decimal AffectedQuantity { get; private set; }
    public Guid InitiatedByUserId { get; private set; }
    public DateTime InitiatedAt { get; private set; }
    /// <summary>
    /// ResolvedByUserId, ResolvedAt and ResolutionNotes stay null until Resolve runs.
    /// </summary>
    public Guid? ResolvedByUserId { get; private set; }
    public DateTime? ResolvedAt { get; private set; }
    public string? ResolutionNotes { get; private set; }

    private BatchRecall() { } // For EF

    public static BatchRecall Create(
        Guid tenantId,
        string lotNumber,
        string? manufacturerName,
        string reason,
        int affectedBatchCount,
        decimal affectedQuantity,
        Guid initiatedByUserId)
    {
        // A lot number or reason made only of whitespace is rejected the same as a null one. The
        // affected batch count and quantity are stored without any range check.
        if (string.IsNullOrWhiteSpace(lotNumber))
            throw new DomainException("RECALL_LOT_REQUIRED", "Lot number is required for recall.");
        if (string.IsNullOrWhiteSpace(reason))
            throw new DomainException("RECALL_REASON_REQUIRED", "Recall reason is required.");

        var recall = new BatchRecall
        {
            Id = Guid.NewGuid(),
            TenantId = tenantId,
            LotNumber = lotNumber,
            ManufacturerName = manufacturerName,
            Reason = reason,
            Status = Statuses.Active,
            AffectedBatchCount = affectedBatchCount,
            AffectedQuantity = affectedQuantity,
            InitiatedByUserId = initiatedByUserId,
            InitiatedAt = DateTime.UtcNow
        };

        return recall;
    }

    public void Resolve(Guid resolvedByUserId, string notes)
    {
        // Only an Active recall can be resolved, so a second Resolve throws and the first
        // resolver, time and notes are kept. The notes themselves are not checked.
        if (Status != Statuses.Active)
            throw new DomainException("RECALL_NOT_ACTIVE",
                "Only active recalls can be resolved.");

        Status = Statuses.Resolved;
        ResolvedByUserId = resolvedByUserId;
        ResolvedAt = DateTime.UtcNow;
        ResolutionNotes = notes;
    }

    public static class Statuses
    {
        public const string Active = "Active";
        public const string Resolved = "Resolved";
    }
}
