/*
 * What a scale value reports: weight, price, or count.
 */
namespace Alnerio.Domain.Catalog;

public enum ScaleValueKind
{
    Weight = 0,
    Price = 1,
    Count = 2,
}
