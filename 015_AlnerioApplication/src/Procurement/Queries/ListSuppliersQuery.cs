/*
 * Declares the supplier list query, with paging, optional search text and an active-only flag,
 * requiring the procurement view permission through an explicit interface member.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Procurement.Queries;

public partial record ListSuppliersQuery(
    int Page = 1,
    int PageSize = 50,
    string? Search = null,
    bool ActiveOnly = false) : IRequest<PagedResult<SupplierDto>>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "procurement:view";
}
