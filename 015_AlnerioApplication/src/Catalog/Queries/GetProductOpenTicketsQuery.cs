using Alnerio.Application.Common.Behaviors;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.Queries;

/// <summary>
/// The count of open tickets that contain the given product.
/// </summary>
public sealed record ProductOpenTicketsDto(Guid ProductId, int OpenTickets);

/// <summary>
/// Counts open tickets that reference the product. Requires catalog edit permission.
/// </summary>
public sealed record GetProductOpenTicketsQuery(Guid ProductId)
    : IRequest<ProductOpenTicketsDto>, IRequirePermission
{
    /// <summary>
    /// The permission check reads this name, so it has to match the stored permission string
    /// exactly.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:edit";
}
