using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.DailyAvailability;

/// <summary>
/// دفتر الإتاحة اليومية لمنتج واحد عبر القوائم. مصدر شاشة «متاحي اليوم حسب المنتج».
/// </summary>
public sealed record GetProductDailyAvailabilityQuery(Guid ProductId) : IRequest<List<ProductDailyAvailabilityDto>>, IRequirePermission, IRequireFeature
{
    /// <summary>
    /// Callers also need catalog view permission, on top of the licence feature; both checks apply
    /// to this query.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:view";
    /// <summary>
    /// Must use the same feature key as the branch listing query, so one licence setting enables or
    /// disables both screens.
    /// </summary>
    string IRequireFeature.RequiredFeature => "DailyAvailability";
}
