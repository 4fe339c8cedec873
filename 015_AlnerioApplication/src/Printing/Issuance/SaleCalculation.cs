/*
 * Holds one calculated sale amount, with its type, sort position and optional rate.
 */
namespace Alnerio.Application.Printing.Issuance;

public sealed record SaleCalculation(Guid Id, Guid CalculationTypeId, int SortOrder, decimal? Rate, decimal Amount);
