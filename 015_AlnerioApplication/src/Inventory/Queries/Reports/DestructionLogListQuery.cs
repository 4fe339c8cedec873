/*
 * Describes a paged request for destruction log entries, optionally narrowed to one inventory item
 * or one batch recall, and declares a required feature and permission.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Inventory.Commands;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Queries.Reports;

public record DestructionLogListQuery(int Page = 1, int PageSize = 20, Guid? ItemId = null, Guid? RecallId = null) : IRequest<PagedResult<DestructionLogDto>>, IRequireFeature, IRequirePermission
{
    /// <summary>
    /// Explicit implementations, so these values are reachable only through the interfaces.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Pharmacy";
    string IRequirePermission.RequiredPermission => "pharmacy:view";
}
