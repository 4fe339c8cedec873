/*
 * Declares the paged stock-level query, where page and size default to 1 and 20 and every filter
 * is off unless set.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Queries;

public record GetStockLevelsQuery(
    int Page = 1,
    int PageSize = 20,
    Guid? BranchId = null,
    bool? LowStockOnly = null,
    string? Search = null,
    Guid? StoreId = null,
    Guid? InventoryItemId = null,
    bool ActiveStoresOnly = false
) : IRequest<PagedResult<StockLevelDto>>, IRequireFeature, Alnerio.Application.Common.Behaviors.IRequirePermission
{
    /// <summary>
    /// These expression-bodied properties have no backing field, so they play no part in the
    /// record's value equality.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Inventory";
    string Alnerio.Application.Common.Behaviors.IRequirePermission.RequiredPermission => "inventory:view";
}
