/*
 * Describes a paged, filtered request for inventory items that is handled through the mediation
 * library and returns a page of item DTOs, while also naming the feature and permission it
 * requires.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Queries;

/// <summary>
/// Query to list inventory items with filtering and pagination.
/// </summary>
public record ListInventoryItemsQuery(
    int Page = 1,
    int PageSize = 20,
    string? Search = null,
    Guid? CategoryId = null,
    bool ActiveOnly = false,
    Guid? BaseUomId = null,
    IReadOnlyList<Guid>? Ids = null) : IRequest<PagedResult<InventoryItemDto>>, IRequireFeature, IRequirePermission
{
    /// <summary>
    /// Explicit interface implementation keeps this off the record's public members; it is readable
    /// only through the interface.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Inventory";
    /// <summary>
    /// This getter stores no field, so it plays no part in the record's equality or its
    /// deconstruction.
    /// </summary>
    string IRequirePermission.RequiredPermission => "inventory:view";
}
