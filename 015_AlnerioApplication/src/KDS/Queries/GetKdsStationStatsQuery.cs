/*
 * Request for one kitchen station's statistics. It is gated by the same "KitchenDisplay" feature
 * and "kds:view" permission as the active-ticket query.
 */
using Alnerio.Domain.KDS.Enums;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.KDS.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.KDS.Queries;

public record GetKdsStationStatsQuery(Guid StationId) 
    : IRequest<KdsStationStatsDto>, IRequireFeature, IRequirePermission
{
    string IRequireFeature.RequiredFeature => "KitchenDisplay";
    string IRequirePermission.RequiredPermission => "kds:view";
}
