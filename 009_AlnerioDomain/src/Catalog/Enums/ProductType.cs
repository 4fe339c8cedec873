/*
 * Distinguishes simple, variant, combo and service products, each with an explicit number.
 */
namespace Alnerio.Domain.Catalog.Enums;

public enum ProductType
{
    Simple = 0,
    Variant = 1,
    Combo = 2,
    Service = 3
}
