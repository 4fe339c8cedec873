namespace Alnerio.Application.Import;

/// <summary>
/// The sales facts of the import: per product, the daily branches and the recipe items
/// it is linked to.
/// </summary>
public sealed record ImportSaleFacts(
    IReadOnlyDictionary<Guid, IReadOnlyList<Guid>> DailyBranchesByProduct,
    IReadOnlyDictionary<Guid, IReadOnlyList<Guid>> RecipeItemsByProduct)
{
    /// <summary>
    /// Both maps are empty, so any product lookup finds no branches or recipe items.
    /// </summary>
    public static readonly ImportSaleFacts Empty =
        new(new Dictionary<Guid, IReadOnlyList<Guid>>(), new Dictionary<Guid, IReadOnlyList<Guid>>());
}
