namespace Alnerio.Application.Inventory.ItemCard;

/// <summary>
/// The three answers the card's on-hand reconciliation gives. "NotEvaluated" is for an item with
/// no ledger rows at all, where the recompute sums empty groups to zero; reporting "differs" for
/// it would abstain on protection the movement ledger never provided.
/// </summary>
public static class ItemCardLedgerStatuses
{
    /// <summary>
    /// Three states, not a bool: an item with no ledger rows sums to zero and would falsely read as
    /// Differs, so it is reported as NotEvaluated instead.
    /// </summary>
    public const string NotEvaluated = "NotEvaluated";
    public const string Matches = "Matches";
    public const string Differs = "Differs";
}
