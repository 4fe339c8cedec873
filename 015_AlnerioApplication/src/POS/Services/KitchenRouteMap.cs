namespace Alnerio.Application.POS.Services;

/// <summary>
/// Which menu items the print server renders for a printer's KITCHEN print,
/// parsed from the printer's RoutingRule. A JSON array of
/// "category:{guid}" or "item:{guid}"; an empty or unparseable rule routes
/// NOTHING.
/// </summary>
public sealed record KitchenRouteMap(
    bool Any,
    bool AllLines,
    IReadOnlySet<Guid> CategoryIds,
    IReadOnlySet<Guid> ProductIds)
{
    /// <summary>
    /// Any is false here, so Needs always returns false regardless of the sets.
    /// </summary>
    public static readonly KitchenRouteMap None = new(
        false, false, new HashSet<Guid>(), new HashSet<Guid>());

    /// <summary>
    /// AllLines routes every product; otherwise a product or category id match is required.
    /// </summary>
    public bool Needs(Guid productId, Guid? categoryId) =>
        Any && (AllLines || ProductIds.Contains(productId)
            || (categoryId is { } c && CategoryIds.Contains(c)));
}
