/*
 * Requests making one store the selling store and returns that store's StoreDto.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Stores;

/// <summary>
/// Confirm is false when a caller leaves it out.
/// </summary>
public sealed record SetSellingStoreCommand(Guid StoreId, bool Confirm = false) : IRequest<StoreDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "branches:manage";
}
