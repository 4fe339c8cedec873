using Alnerio.Application.Common.Behaviors;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.Pricing;

/// <summary>
/// Reverse lookup of a product's pricing: every price list that overrides
/// the product (with how many option prices it carries and its departments),
/// and every menu the product is assigned to, directly or via a category
/// (with the menu's departments).
/// </summary>
public sealed record GetProductPricingQuery(Guid ProductId)
    : IRequest<ProductPricingDto>, IRequirePermission
{
    /// <summary>
    /// Checked before the handler runs; callers without catalogue view permission never reach the
    /// pricing lookup.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:view";
}
