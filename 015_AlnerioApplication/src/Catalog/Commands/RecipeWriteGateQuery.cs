/*
 * Declares a query with no data whose handler simply returns true. Sending it succeeds only where
 * the request passes the checks tied to the inventory:manage permission and the Inventory feature
 * it declares.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.Commands;

public sealed record RecipeWriteGateQuery : IRequest<bool>, IRequirePermission, IRequireFeature
{
    string IRequirePermission.RequiredPermission => "inventory:manage";

    string IRequireFeature.RequiredFeature => "Inventory";
}

public sealed class RecipeWriteGateQueryHandler : IRequestHandler<RecipeWriteGateQuery, bool>
{
    public Task<bool> Handle(RecipeWriteGateQuery request, CancellationToken ct)
        => Task.FromResult(true);
}
