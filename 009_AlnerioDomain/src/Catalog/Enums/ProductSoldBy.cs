/*
 * The measure a product is sold by: unit, weight, or length.
 */
namespace Alnerio.Domain.Catalog.Enums;

public enum ProductSoldBy
{
    Unit = 0,
    Weight = 1,
    Length = 2
}
