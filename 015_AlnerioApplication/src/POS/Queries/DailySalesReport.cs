using Alnerio.Application.Common.Behaviors;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Queries;

/// <summary>
/// Summary of sales for a date range.
/// </summary>
public record DailySalesDto(
    decimal TotalSales,
    int TicketCount,
    decimal AverageTicket,
    decimal CashTotal,
    decimal CardTotal,
    string Currency,
    DateOnly Date);

/// <summary>
/// Query for sales report for a range of dates (defaults to single day).
/// </summary>
public partial record GetDailySalesQuery(DateOnly Date, DateOnly? ToDate = null)
    : IRequest<DailySalesDto>, IRequirePermission
{
    /// <summary>
    /// Explicit implementation keeps the permission off the query's public surface; it is readable
    /// only through IRequirePermission, so callers need report-view rights.
    /// </summary>
    string IRequirePermission.RequiredPermission => "reports:view";
}
