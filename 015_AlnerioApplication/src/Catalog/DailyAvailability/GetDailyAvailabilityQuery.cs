using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.DailyAvailability;

/// <summary>
/// يسرد القوائم النشطة مع إجمالي المتبقي هذا اليوم لكل قائمة، اختيارياً لفرع واحد.
/// لا يطبّق <c>RequirePermission</c> — مقيّد بخاصية الترخيص فقط.
/// </summary>
public sealed record GetDailyAvailabilityQuery(Guid? BranchId = null) : IRequest<List<DailyAvailabilityRowDto>>, IRequireFeature
{
    /// <summary>
    /// The feature string must match the licence feature key exactly; this query has no permission
    /// check, so this licence gate is its only access restriction.
    /// </summary>
    string IRequireFeature.RequiredFeature => "DailyAvailability";
}
