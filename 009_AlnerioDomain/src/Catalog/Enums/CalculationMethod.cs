/*
 * How a calculation's amount is computed: percentage, fixed amount, or per-unit rate.
 */
namespace Alnerio.Domain.Catalog.Enums;

public enum CalculationMethod
{
    Percentage = 0,
    FixedAmount = 1,
    RatePerUnit = 2,
}
