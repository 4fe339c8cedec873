using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Stores;

/// <summary>
/// <see cref="CreateStoreCommand"/> — create a physical stocking point
/// (a <c>Store</c>) under a caller-chosen <paramref name="BranchId"/>.
/// </summary>
/// <param name="BranchId">The organizational branch the store is filed
/// under (the logical grouping — NOT its stock scope; the store's own
/// <c>Store.Id</c> is that).</param>
/// <param name="Name">The stocking point's name.</param>
public sealed record CreateStoreCommand(
    Guid BranchId,
    string Name) : IRequest<StoreDto>, IRequirePermission, IAuditableCommand
{
    /// <inheritdoc />
    string IRequirePermission.RequiredPermission => "branches:manage";
}

/// <summary>
/// <see cref="UpdateStoreCommand"/> — rename a stocking point.
/// </summary>
public sealed record UpdateStoreCommand(
    Guid StoreId,
    string Name) : IRequest<StoreDto>, IRequirePermission, IAuditableCommand
{
    /// <inheritdoc />
    string IRequirePermission.RequiredPermission => "branches:manage";
}
