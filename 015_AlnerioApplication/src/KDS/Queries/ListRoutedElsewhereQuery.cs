using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.KDS.DTOs;
using Alnerio.Domain.KDS.Enums;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.KDS.Queries;

/// <summary>
/// Query for KDS items that have been routed to OTHER stations.
/// </summary>
public record ListRoutedElsewhereQuery(Guid StationId) 
    : IRequest<List<KdsRoutedElsewhereDto>>, IRequireFeature, IRequirePermission
{
    /// <summary>
    /// Uses the same feature and permission as listing stations, so either check failing blocks
    /// this query too.
    /// </summary>
    string IRequireFeature.RequiredFeature => "KitchenDisplay";
    string IRequirePermission.RequiredPermission => "kds:view";
}
