using System;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.KDS.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.KDS.Commands;

/// <summary>
/// Command to advance a KDS ticket to the next state (§25.4).
/// </summary>
public record AdvanceKdsTicketStateCommand(Guid Id) : IRequest<KdsTicketDto>, IRequireFeature, IRequirePermission
{
    /// <summary>
    /// Explicit interface members, reachable only through IRequireFeature or IRequirePermission, so
    /// the gates never appear on the command's public shape.
    /// </summary>
    string? IRequireFeature.RequiredFeature => "KitchenDisplay";
    string IRequirePermission.RequiredPermission => "kds:manage";
}
