/*
 * Holds a unit price, its modifiers and an optional price list id.
 */
namespace Alnerio.Application.POS.Services;

public sealed record SalePrice(
    decimal UnitPrice,
    IReadOnlyList<SaleModifier> Modifiers,
    Guid? PriceListId)
{
    /// <summary>
    /// An empty modifier list gives zero.
    /// </summary>
    public decimal ModifierTotal => Modifiers.Sum(m => m.Price);
}
