/*
 * Carries one stock transfer: source and destination branch and store as ids with names, the
 * creator, optional notes and carrying cost, and its lines.
 */
namespace Alnerio.Application.Inventory.Transfers;

/// <summary>
/// Record equality compares Lines by list reference, not by contents.
/// </summary>
public sealed record StockTransferDto(
    Guid Id,
    string Number,
    DateTime CreatedAt,
    string TimeZone,
    Guid SourceBranchId,
    string SourceBranchName,
    Guid SourceStoreId,
    string SourceStoreName,
    Guid DestinationBranchId,
    string DestinationBranchName,
    Guid DestinationStoreId,
    string DestinationStoreName,
    string? Notes,
    decimal? CarryingCost,
    Guid CreatedByUserId,
    string CreatedByName,
    List<StockTransferLineDto> Lines);
