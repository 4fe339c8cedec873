/*
 * Requests one page of a customer's statement, optionally limited by dates, returning a
 * CustomerStatementDto and requiring a permission.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Customers.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Customers.Queries;

/// <summary>
/// Omitted arguments give page 1 with 50 entries per page.
/// </summary>
public record CustomerStatementQuery(
    Guid CustomerId,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    int Page = 1,
    int PageSize = 50) : IRequest<CustomerStatementDto>, IRequirePermission
{
    /// <summary>
    /// Because this is implemented explicitly, the permission can only be read through
    /// IRequirePermission.
    /// </summary>
    string IRequirePermission.RequiredPermission => "customers:view";
}
