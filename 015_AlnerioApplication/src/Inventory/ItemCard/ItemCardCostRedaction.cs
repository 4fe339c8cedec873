namespace Alnerio.Application.Inventory.ItemCard;

/// <summary>
/// Redacts the cost columns of an assembled card for a caller that lacks CanViewCost,
/// at ANY projection. Applied to the header's CurrentAverageCost and to every
/// per-line UnitCost — so the on-screen grid, the PDF, the Excel and the share all
/// read the same "not authorized" position instead of only the grid being honest
/// (BR-007-11; NFR CON-001/005).
/// </summary>
public static class ItemCardCostRedaction
{
    public static ItemCardDto For(ItemCardDto card, bool showCost)
    {
        if (showCost)
        {
            return card;
        }

        // Returns a copy rather than mutating the card, so the unredacted value stays intact for
        // any other projection. Only the current page's lines are rebuilt; paging metadata is
        // kept.
        return card with
        {
            CurrentAverageCost = null,
            Lines = card.Lines with
            {
                Items = card.Lines.Items.Select(l => l with { UnitCost = null }).ToList(),
            },
        };
    }
}
