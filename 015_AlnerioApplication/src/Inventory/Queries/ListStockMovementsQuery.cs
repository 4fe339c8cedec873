/*
 * Defines the request for a page of stock movements, with optional item, branch, type, date-range
 * and store filters, defaulting to page 1 of 20 rows.
 */
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Inventory.DTOs;

namespace Alnerio.Application.Inventory.Queries;

public record ListStockMovementsQuery(
    int Page = 1,
    int PageSize = 20,
    Guid? InventoryItemId = null,
    Guid? BranchId = null,
    string? Type = null,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    Guid? StoreId = null)
    : IRequest<PagedResult<StockMovementDto>>, IRequireFeature, IRequirePermission
{
    /// <summary>
    /// Both requirements are explicit interface members, so they are reachable only through the
    /// interfaces.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Inventory";
    string IRequirePermission.RequiredPermission => "inventory:view";
}
