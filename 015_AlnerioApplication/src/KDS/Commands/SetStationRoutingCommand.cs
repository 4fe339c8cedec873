/*
 * Defines the request shape for setting a station's routing rules, as a station id plus rules that
 * name an optional category and product, answered with a list of routing DTOs.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Domain.KDS.Entities;
using Microsoft.Extensions.Logging;
using Alnerio.Mediation;

using DtoRouting = Alnerio.Application.KDS.DTOs.KdsStationRoutingDto;

namespace Alnerio.Application.KDS.Commands;

// ==================== SET STATION ROUTING RULES ====================

public record RoutingRuleRequest(Guid? CategoryId, Guid? ProductId);

/// <summary>
/// Both ids in each rule are nullable, and nothing here checks that either is set. The command is
/// also marked auditable.
/// </summary>
public record SetStationRoutingCommand(Guid StationId, List<RoutingRuleRequest> Rules) : IRequest<List<DtoRouting>>, IRequireFeature, IRequirePermission, IAuditableCommand
{
    string IRequireFeature.RequiredFeature => "KitchenDisplay";
    string IRequirePermission.RequiredPermission => "kds:manage";
}
