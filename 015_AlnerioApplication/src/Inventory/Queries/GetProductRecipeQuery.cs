/*
 * Returns one product's recipe lines for the current tenant by logging the product id and
 * delegating to the loader shared with SetProductRecipeCommandHandler. The query needs the
 * Inventory feature and the inventory:view permission.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Commands;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Queries;

public record GetProductRecipeQuery(Guid ProductId)
    : IRequest<List<RecipeLineDto>>, IRequireFeature, IRequirePermission
{
    /// <summary>
    /// Explicit interface members keep these requirements off the record's public surface, so they
    /// can only be read through IRequireFeature or IRequirePermission.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Inventory";
    string IRequirePermission.RequiredPermission => "inventory:view";
}

public class GetProductRecipeQueryHandler : IRequestHandler<GetProductRecipeQuery, List<RecipeLineDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<GetProductRecipeQueryHandler> _logger;

    public GetProductRecipeQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<GetProductRecipeQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<List<RecipeLineDto>> Handle(GetProductRecipeQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Getting product recipe for product {ProductId}", request.ProductId);
        // Reusing the command handler's loader means reading a recipe returns lines built by the
        // same code the set command uses.
        return await SetProductRecipeCommandHandler.LoadRecipeLinesAsync(
            _db, request.ProductId, _tenant.TenantId, ct);
    }
}
