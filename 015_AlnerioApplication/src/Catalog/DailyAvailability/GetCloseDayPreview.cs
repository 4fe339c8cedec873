/*
 * Declares a mediator request for a close-day preview, optionally limited to one branch, along
 * with the permission and feature it requires and the result shape.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.DailyAvailability;

public sealed record GetCloseDayPreviewQuery(Guid? BranchId = null)
    : IRequest<CloseDayPreviewDto>, IRequirePermission, IRequireFeature
{
    /// <summary>
    /// Explicit implementation keeps these requirement strings off the record's public members, so
    /// they don't appear in its ToString output.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:daily_quantities";
    string IRequireFeature.RequiredFeature => "DailyAvailability";
}

public sealed record CloseDayPreviewDto(
    DateOnly Today,
    List<CloseDayPreviewLineDto> Lines);
