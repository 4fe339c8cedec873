namespace Alnerio.Application.Setup;

/// <summary>
/// The serving modes a shop can offer, in their canonical order.
/// </summary>
public static class ServingModeKeys
{
    public static readonly IReadOnlyList<string> InOrder = ["dine_in", "takeaway", "delivery"];

    /// <summary>
    /// Narrows <paramref name="chosen"/> to the known keys, in <see cref="InOrder"/> — the order
    /// is a by-product of this method, never an assumption about the caller's; null ⇒ empty.
    /// </summary>
    public static IReadOnlyList<string> Ordered(IEnumerable<string>? chosen)
    {
        // Ordinal comparison, so "Dine_In" is not a known key; duplicates and unknown keys drop
        // out. Example: ["delivery", "dine_in", "x"] becomes ["dine_in", "delivery"].
        var set = chosen is null ? [] : new HashSet<string>(chosen, StringComparer.Ordinal);
        return InOrder.Where(set.Contains).ToList();
    }
}
