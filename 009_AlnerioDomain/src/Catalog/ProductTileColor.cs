namespace Alnerio.Domain.Catalog;

/// <summary>
/// The product tile's background tint — a fixed Obsidian palette KEY, never a
/// hex or CSS colour (SSOT §6: Obsidian ≠ free-form). New tenants start on
/// <c>ember</c> (the seed default); adding a shade is backwards-compatible,
/// renaming or removing one needs a migration. The catalog stores the key
/// verbatim in <c>ProductTile.BackgroundColor</c>.
/// </summary>
public static class ProductTileColor
{
    public const int MaxLength = 16;

    /// <summary>
    /// Case-sensitive: "Ember" is invalid; null is invalid rather than throwing.
    /// </summary>
    public static bool IsValid(string? key) =>
        key is not null && All.Contains(key, StringComparer.Ordinal);

    /// <summary>
    /// All keys must stay within MaxLength (16).
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        "ember", "green", "blue", "violet", "rose", "teal", "amber", "indigo",
    ];
}
