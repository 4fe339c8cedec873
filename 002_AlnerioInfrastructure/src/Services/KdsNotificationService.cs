/*
 * Pushes kitchen display ticket events over SignalR to one station's group. Every method builds
 * the same group name from the tenant and station ids and calls one strongly typed client method
 * on that group.
 */
using Microsoft.AspNetCore.SignalR;
using Alnerio.Application.KDS.DTOs;
using Alnerio.Application.KDS.Interfaces;

namespace Alnerio.Infrastructure.Services;

/// <summary>
/// SignalR implementation of <see cref="IKdsNotificationService"/>. Addresses the
/// per-station group <c>kds:{tenantId}:{stationId}</c> on the strongly-typed
/// KdsHub.
/// </summary>
public class KdsNotificationService<THub> : IKdsNotificationService
    where THub : Hub<IKdsHubClient>
{
    private readonly IHubContext<THub, IKdsHubClient> _hubContext;

    public KdsNotificationService(IHubContext<THub, IKdsHubClient> hubContext)
    {
        _hubContext = hubContext;
    }

    public async Task SendNewTicketAsync(Guid tenantId, Guid stationId, KdsTicketDto ticket, CancellationToken ct)
    {
        // Guids format with hyphens by default, so both ids appear in 36-character form.
        // Connections must have joined under this identical string or they receive nothing.
        var group = $"kds:{tenantId}:{stationId}";
        await _hubContext.Clients.Group(group).NewKdsTicket(ticket);
    }

    public async Task SendStateChangeAsync(Guid tenantId, Guid stationId, Guid ticketId, string newState, Guid? bumpedByUserId, CancellationToken ct)
    {
        var group = $"kds:{tenantId}:{stationId}";
        // newState is forwarded exactly as given, and bumpedByUserId may be null.
        await _hubContext.Clients.Group(group).KdsTicketStateChanged(ticketId, newState, bumpedByUserId);
    }

    public async Task SendTicketVoidedAsync(Guid tenantId, Guid stationId, Guid ticketId, CancellationToken ct)
    {
        var group = $"kds:{tenantId}:{stationId}";
        await _hubContext.Clients.Group(group).KdsTicketVoided(ticketId);
    }

    public async Task SendOrderLineVoidedAsync(Guid tenantId, Guid stationId, Guid kdsTicketId, Guid orderLineId, CancellationToken ct)
    {
        var group = $"kds:{tenantId}:{stationId}";
        await _hubContext.Clients.Group(group).KdsOrderLineVoided(kdsTicketId, orderLineId);
    }

    public async Task SendTicketUpdatedAsync(Guid tenantId, Guid stationId, KdsTicketDto ticket, CancellationToken ct)
    {
        var group = $"kds:{tenantId}:{stationId}";
        await _hubContext.Clients.Group(group).KdsTicketUpdated(ticket);
    }
}
