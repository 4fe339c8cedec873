/*
 * Sends kitchen display changes, each addressed to one station within one tenant. Each of the five
 * methods matches one IKdsHubClient call by its remaining parameters, plus a cancellation token.
 */
using Alnerio.Application.KDS.DTOs;

namespace Alnerio.Application.KDS.Interfaces;

public interface IKdsNotificationService
{
    Task SendNewTicketAsync(Guid tenantId, Guid stationId, KdsTicketDto ticket, CancellationToken ct);
    Task SendStateChangeAsync(Guid tenantId, Guid stationId, Guid ticketId, string newState, Guid? bumpedByUserId, CancellationToken ct);
    Task SendTicketVoidedAsync(Guid tenantId, Guid stationId, Guid ticketId, CancellationToken ct);
    Task SendOrderLineVoidedAsync(Guid tenantId, Guid stationId, Guid kdsTicketId, Guid orderLineId, CancellationToken ct);
    Task SendTicketUpdatedAsync(Guid tenantId, Guid stationId, KdsTicketDto ticket, CancellationToken ct);
}
