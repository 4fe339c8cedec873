/*
 * Requests reactivating one store by its id and returns that store's StoreDto.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Stores;

public sealed record ReactivateStoreCommand(Guid StoreId) : IRequest<StoreDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Implemented explicitly, so it is read only through IRequirePermission.
    /// </summary>
    string IRequirePermission.RequiredPermission => "branches:manage";
}
