/*
 * Rounding choices, from nearest piaster to none, each with a fixed number.
 */
namespace Alnerio.Domain.Catalog.Enums;

public enum RoundingRule
{
    NearestPiaster = 0,
    RoundUp = 1,
    RoundDown = 2,
    NoRounding = 3,
}
