namespace Alnerio.Application.Inventory.ItemCard;

/// <summary>
/// BR-007-2f identity of one store — its parent branch and its StoreName — so the
/// ledger integrity check can carry the WHOLE BranchDifference (EC-007-18) instead of
/// only a name that collides across branches.
/// </summary>
public sealed record ItemCardStoreName(Guid BranchId, string BranchName, string StoreName);
