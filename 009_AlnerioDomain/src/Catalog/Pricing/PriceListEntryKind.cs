namespace Alnerio.Domain.Catalog.Pricing;

/// <summary>
/// Which kind of catalog entity a price list entry prices.
/// </summary>
public enum PriceListEntryKind
{
    /// <summary>
    /// Persisted numbers; existing values must not change.
    /// </summary>
    Product = 0,
    Variant = 1,
    Modifier = 2,
}
