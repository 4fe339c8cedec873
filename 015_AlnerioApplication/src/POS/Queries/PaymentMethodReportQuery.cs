/*
 * Defines a report request over a date range, optionally for one branch, and its result of items,
 * total amount and currency.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Queries;

public record PaymentMethodReportDto(
    List<PaymentMethodItemDto> Items,
    decimal TotalAmount,
    string Currency);

public record GetPaymentMethodReportQuery(
    DateOnly FromDate,
    DateOnly ToDate,
    Guid? BranchId) : IRequest<PaymentMethodReportDto>, IRequirePermission
{
    /// <summary>
    /// Explicit implementation, so this permission string is reachable only through
    /// IRequirePermission.
    /// </summary>
    string IRequirePermission.RequiredPermission => "reports:view";
}
