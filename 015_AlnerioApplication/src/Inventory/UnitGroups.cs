namespace Alnerio.Application.Inventory;

/// <summary>
/// The one place unit-group matching is defined for the application side: comparison
/// and the folded key used for endpoint filters (<see cref="QueryKey"/>).
/// </summary>
public static class UnitGroups
{
    /// <summary>The group comparison — delegated to the domain's own predicate,
    /// <c>SameUomGroup</c>, not a re-implementation.</summary>
    public static bool Same(string? a, string? b) =>
        Domain.Inventory.Services.InventoryDomainService.SameUomGroup(a, b);

    /// <summary>A group's key for endpoint/column matching — the folded value.</summary>
    public static string QueryKey(string group) => group.Trim().ToLowerInvariant();
}
