/*
 * Defines an immutable row for an item card: one stock movement with its in and out quantities,
 * running balance, document, entered unit and batch details.
 */
namespace Alnerio.Application.Inventory.ItemCard;

/// <summary>
/// As a positional record it compares by value, and callers may leave out the last three
/// store-related arguments.
/// </summary>
public sealed record ItemCardLineDto(
    Guid Id,
    DateTime OccurredAt,
    Guid BranchId, string BranchName,
    string MovementType, string DocumentKind, string? DocumentNumber,
    Guid? DocumentId, DateTime? DocumentDate,
    string? CounterpartBranchName, string? Reason, string? ReasonCode,
    decimal QuantityIn, decimal QuantityOut, decimal Balance,
    decimal EnteredQuantity, string? EnteredUnitName, string? EnteredUnitNameAr, bool EnteredInOtherUnit,
    decimal? UnitCost,
    string? BatchNumber, DateTime? ExpiryDate,
    string? UserName,
    string? CounterpartStoreName = null,
    Guid StoreId = default, string StoreName = "");
