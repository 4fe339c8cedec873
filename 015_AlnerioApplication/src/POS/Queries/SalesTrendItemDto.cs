/*
 * Carries one day's sales total and ticket count for a trend series.
 */
using System.Linq.Expressions;
using Alnerio.Domain.POS.Aggregates;

namespace Alnerio.Application.POS.Queries;

public record SalesTrendItemDto(
    DateOnly Date,
    decimal TotalSales,
    int TicketCount);
