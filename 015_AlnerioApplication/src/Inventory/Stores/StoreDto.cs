/*
 * Flat read-only shape of one store, with its branch name alongside.
 */
namespace Alnerio.Application.Inventory.Stores;

public sealed record StoreDto(Guid Id, Guid BranchId, string BranchName, string Name, bool IsSellingStore, bool IsActive, bool IsMain);
