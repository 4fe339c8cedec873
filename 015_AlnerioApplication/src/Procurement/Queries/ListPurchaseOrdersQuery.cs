/*
 * A paged listing request for purchase orders, with optional status and supplier filters, that
 * also carries a permission string and a feature name.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Queries;

/// <summary>
/// Lists purchase orders with optional status and supplier filters, paginated.
/// </summary>
public record ListPurchaseOrdersQuery(
    int Page = 1,
    int PageSize = 50,
    string? Status = null,
    Guid? SupplierId = null
) : IRequest<PagedResult<PurchaseOrderDto>>, IRequirePermission, IRequireFeature
{
    /// <summary>
    /// Implemented explicitly, so this value is reachable only through an IRequirePermission
    /// reference, not as a public record member.
    /// </summary>
    string IRequirePermission.RequiredPermission => "procurement:view";
    /// <summary>
    /// Also explicit, so the feature name stays out of the record's public members.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Procurement";
}
