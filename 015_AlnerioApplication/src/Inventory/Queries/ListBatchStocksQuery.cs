using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Queries;

/// <param name="ActiveOnly">True = only active batch rows.</param>
/// <param name="StoreId">Optional filter to one store's batches.</param>
/// <param name="UsableOnly">True = only usable batches.</param>
public record ListBatchStocksQuery(int Page = 1, int PageSize = 20,
    Guid? BranchId = null, Guid? ItemId = null, DateOnly? ExpiringBefore = null,
    bool ActiveOnly = true, Guid? StoreId = null, bool UsableOnly = false)
    : IRequest<PagedResult<BatchStockDetailDto>>, IRequireFeature, IRequirePermission
{
    /// <summary>Rides the Inventory module.</summary>
    string IRequireFeature.RequiredFeature => "Inventory";

    /// <summary>Batch stock drilldown exposes quantities.</summary>
    string IRequirePermission.RequiredPermission => "inventory:view";
}
