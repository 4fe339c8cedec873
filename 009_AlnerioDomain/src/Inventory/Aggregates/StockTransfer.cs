using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using Alnerio.Domain.Inventory.Entities;

namespace Alnerio.Domain.Inventory.Aggregates;

/// <summary>
/// A movement of stock between two stores of the same tenant, in the same branch or
/// in two different ones.
/// </summary>
public class StockTransfer : AggregateRoot, ITenantScoped
{
    /// <summary>Lines a transfer may carry. Each becomes a movement row at confirm.
    /// </summary>
    public const int MaxLines = 200;

    public Guid TenantId { get; set; }

    public Guid SourceBranchId { get; private set; }

    /// <summary>The store its goods leave, within <see cref="SourceBranchId"/>.</summary>
    public Guid SourceStoreId { get; private set; }

    public Guid DestinationBranchId { get; private set; }

    /// <summary>
    /// The store its goods arrive at — within <see cref="DestinationBranchId"/>.
    /// </summary>
    public Guid DestinationStoreId { get; private set; }

    public string? Notes { get; private set; }

    public string Number { get; private set; } = string.Empty;

    /// <summary>
    /// The sum of the lines' carrying costs, rounded to four decimals
    /// (<see cref="SumCarryingCost"/>).
    /// </summary>
    public decimal CarryingCost { get; private set; }

    /// <summary>
    /// The client's idempotency key, so a repost of the very same transfer returns
    /// the transfer it already made.
    /// </summary>
    public string? IdempotencyKey { get; private set; }

    public string RequestHash { get; private set; } = string.Empty;

    public Guid CreatedByUserId { get; private set; }

    public DateTime CreatedAt { get; private set; }

    private readonly List<StockTransferLine> _lines = new();

    public IReadOnlyList<StockTransferLine> Lines => _lines.AsReadOnly();

    private StockTransfer() { }

    /// <summary>
    /// Builds a transfer with no lines yet.
    /// </summary>
    public static StockTransfer Create(
        Guid tenantId,
        string number,
        StoreRef source,
        StoreRef destination,
        string? notes,
        string? idempotencyKey,
        string requestHash,
        Guid createdByUserId,
        DateTime createdAtUtc)
    {
        // Each branch id comes from its own StoreRef, so a store is always recorded with its own
        // branch.
        var src = source.Require();
        var dest = destination.Require();
        if (string.IsNullOrWhiteSpace(number))
            throw new DomainException("TRANSFER_NUMBER_REQUIRED", "A transfer needs a number.");
        // Source and destination may share a branch, never a store.
        if (src.StoreId == dest.StoreId)
            throw new DomainException("TRANSFER_SAME_STORE", "A transfer moves goods between two different stores.");
        // A missing hash throws InvalidOperationException, not a DomainException, so callers must
        // always supply one.
        if (string.IsNullOrWhiteSpace(requestHash))
            throw new InvalidOperationException("A transfer is stored with its request hash.");

        return new StockTransfer
        {
            TenantId = tenantId,
            Number = number,
            SourceBranchId = src.BranchId,
            SourceStoreId = src.StoreId,
            DestinationBranchId = dest.BranchId,
            DestinationStoreId = dest.StoreId,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            IdempotencyKey = idempotencyKey,
            RequestHash = requestHash,
            CreatedByUserId = createdByUserId,
            CreatedAt = createdAtUtc,
        };
    }

    /// <summary>
    /// Adds a line and returns it. A new line is given the next place after the ones
    /// already held rather than asking the caller to count them; this is not a way to
    /// reorder a transfer.
    /// </summary>
    public StockTransferLine AddLine(
        Guid inventoryItemId,
        Guid uomId,
        decimal quantity,
        decimal quantityInBaseUnit,
        Guid? batchStockId,
        IReadOnlyCollection<string> serialNumbers)
    {
        // Lines take the transfer's Id and TenantId as they stand now. Sort order is 1-based: the
        // third line added gets 3. Nothing here enforces MaxLines.
        var line = StockTransferLine.Create(
            TenantId, Id, _lines.Count + 1, inventoryItemId, uomId, quantity, quantityInBaseUnit, batchStockId, serialNumbers);
        _lines.Add(line);
        return line;
    }

    /// <summary>Recomputes <see cref="CarryingCost"/> as the sum of the lines' recorded
    /// carrying costs, rounded to four decimals.</summary>
    public void SumCarryingCost()
    {
        // This sums values that RecordStock has already rounded to four places, so the final
        // rounding only guards the total. It must run after RecordStock on every line, or it sums
        // zeros.
        CarryingCost = Math.Round(_lines.Sum(line => line.CarryingCost), 4, MidpointRounding.AwayFromZero);
    }
}
