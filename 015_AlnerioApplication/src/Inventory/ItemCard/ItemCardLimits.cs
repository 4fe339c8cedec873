namespace Alnerio.Application.Inventory.ItemCard;

/// <summary>The card's range and paging cut-offs, shared by the response and the handler.</summary>
public static class ItemCardLimits
{
    /// <summary>
    /// The span one request may cover, in days. It bounds the history window without a page walk
    /// and the OnHandAsOf ledger sum beside it.
    /// </summary>
    public const int MaxRangeDays = 366;
    /// <summary>
    /// The page cap bounds skip arithmetic. The range cap of 366 days lets a leap year's full span,
    /// such as 1 January to 31 December, fit in one request.
    /// </summary>
    public const int MaxPage = 1000000;
}
