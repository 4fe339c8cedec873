/*
 * Asks for the kitchen state of each order line on one ticket, and declares the KitchenDisplay
 * feature and the pos:create_ticket permission it requires.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.KDS.Queries;

public record GetTicketKdsStatusQuery(Guid TicketId) : IRequest<TicketKdsStatusDto>, IRequireFeature, IRequirePermission
{
    string IRequireFeature.RequiredFeature => "KitchenDisplay";
    string IRequirePermission.RequiredPermission => "pos:create_ticket";
}

public record TicketKdsStatusDto(Dictionary<Guid, string> OrderLineStates);
