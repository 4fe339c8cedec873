/*
 * Immutable record of day-wide totals whose actual cash and variance, unlike in per-shift rows,
 * cannot be null.
 */
namespace Alnerio.Application.Shifts.DTOs;

public record ShiftDayTotalsDto(decimal TotalSales, decimal TaxCollected, int VoidCount, decimal VoidTotal, decimal ExpectedCash, decimal ActualCash, decimal Variance);
