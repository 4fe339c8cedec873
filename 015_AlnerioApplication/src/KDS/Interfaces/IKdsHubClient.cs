/*
 * Calls a connected kitchen display client receives: a new ticket, a state change, a ticket
 * update, and ticket or line voids.
 */
using Alnerio.Application.KDS.DTOs;

namespace Alnerio.Application.KDS.Interfaces;

public interface IKdsHubClient
{
    Task NewKdsTicket(KdsTicketDto ticket);
    Task KdsTicketStateChanged(Guid ticketId, string newState, Guid? bumpedByUserId);
    Task KdsTicketUpdated(KdsTicketDto ticket);
    Task KdsOrderLineVoided(Guid kdsTicketId, Guid orderLineId);
    Task KdsTicketVoided(Guid kdsTicketId);
}
