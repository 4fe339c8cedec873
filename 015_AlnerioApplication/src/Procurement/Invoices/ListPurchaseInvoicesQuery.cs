/*
 * Describes a paged query for one supplier's purchase invoices, optionally narrowed by branch and
 * search text, needing the same permission and feature as the single-invoice query.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Invoices;

/// <summary>
/// Page defaults to 1 and PageSize to 20 when omitted, and the record does not check either one's
/// range.
/// </summary>
public sealed record ListPurchaseInvoicesQuery(
    Guid SupplierId,
    Guid? BranchId = null,
    string? Search = null,
    int Page = 1,
    int PageSize = 20)
    : IRequest<PagedResult<PurchaseInvoiceSummaryDto>>, IRequirePermission, IRequireFeature
{
    string IRequirePermission.RequiredPermission => "procurement:view";
    string IRequireFeature.RequiredFeature => "Procurement";
}
