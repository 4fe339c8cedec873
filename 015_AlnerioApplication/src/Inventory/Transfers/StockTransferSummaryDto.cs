/*
 * Shorter list form of a transfer: branch and store names without their ids, and LineCount in
 * place of the lines themselves.
 */
namespace Alnerio.Application.Inventory.Transfers;

public sealed record StockTransferSummaryDto(
    Guid Id,
    string Number,
    DateTime CreatedAt,
    string TimeZone,
    string SourceBranchName,
    string SourceStoreName,
    string DestinationBranchName,
    string DestinationStoreName,
    int LineCount,
    decimal? CarryingCost);
