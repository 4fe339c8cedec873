/*
 * Record carrying a batch recall's lot, status, affected batch count and quantity, and initiator.
 */
namespace Alnerio.Application.Inventory.Commands;

public record BatchRecallDto(
    Guid Id,
    string LotNumber,
    string? ManufacturerName,
    string? Reason,
    string Status,
    int AffectedBatchCount,
    decimal AffectedQuantity,
    Guid InitiatedByUserId,
    DateTime InitiatedAt);
