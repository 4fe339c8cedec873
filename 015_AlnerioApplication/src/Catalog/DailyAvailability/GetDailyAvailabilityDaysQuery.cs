/*
 * Requests the daily availability days of a branch on one date.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.DailyAvailability;

public sealed record GetDailyAvailabilityDaysQuery(Guid BranchId, DateOnly Date)
    : IRequest<List<DailyAvailabilityDayDto>>, IRequirePermission, IRequireFeature
{
    /// <summary>
    /// Explicit implementations, so these values appear only through the interfaces.
    /// </summary>
    string IRequirePermission.RequiredPermission => "reports:view";
    string IRequireFeature.RequiredFeature => "DailyAvailability";
}
