using Alnerio.Application.Automation.Events;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.KDS.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Automation.StatusGroups;

/// <summary>
/// The single definition of "a ticket's kitchen jobs are all out, run the kitchen-close rules for
/// it".
/// </summary>
public static class TicketKitchenReadiness
{
    /// <summary>
    /// Derives the count from the ticket's kitchen steps themselves.
    /// </summary>
    public static async Task<(bool AllTerminal, int DistinctStationCount)> EvaluateAsync(
        ITenantDbContext db, Guid ticketId, CancellationToken ct)
    {
        // Voided kitchen steps are left out of both the readiness check and the station count, so
        // a voided step neither blocks readiness nor adds a station.
        var steps = await db.KdsTickets
            .AsNoTracking()
            .Where(k => k.TicketId == ticketId && k.State != KdsTicketState.Voided)
            .Select(k => new { k.State, k.StationId })
            .ToListAsync(ct);

        // A ticket with no live kitchen steps is never ready, because All on an empty list would
        // return true. Served and Ready both count as finished. Three steps across two stations
        // give a count of 2.
        return (steps.Count > 0 && steps.All(s =>
                    s.State is KdsTicketState.Served or KdsTicketState.Ready),
                steps.Select(s => s.StationId).Distinct().Count());
    }

    /// <summary>
    /// The station count is passed in as given, typically from EvaluateAsync, and is not recomputed
    /// here.
    /// </summary>
    public static async Task PublishReadyAsync(
        ITenantDbContext db, Mediation.IPublisher publisher, ICurrentTenantService tenant,
        ILogger logger, Guid ticketId, int stations, CancellationToken ct)
    {
        // Any failure, including the ticket lookup, is logged and swallowed, so callers never see
        // an exception from this method.
        try
        {
            var ticket = await db.Tickets
                .AsNoTracking()
                .Where(x => x.Id == ticketId)
                .Select(x => new
                {
                    x.TenantId, x.BranchId, x.State, x.TicketTypeId, x.DepartmentId
                })
                .FirstOrDefaultAsync(ct);

            // Never to a ticket that no longer exists, nor one that was voided.
            if (ticket == null || ticket.State == "Voided") return;

            // User and terminal come from the current tenant context, while tenant and branch come
            // from the ticket row.
            await publisher.Publish(new TicketKitchenReadyEvent(
                ticketId: ticketId,
                tenantId: ticket.TenantId,
                branchId: ticket.BranchId,
                userId: tenant.UserId,
                ticketTypeId: ticket.TicketTypeId,
                departmentId: ticket.DepartmentId,
                terminalId: tenant.TerminalId,
                stationCount: stations), ct);
        }
        catch (Exception ex)
        {
            // Non-blocking: a failing rule must not hold up the ticket being complete.
            logger.LogError(ex,
                "Rule engine event failed for TicketKitchenReady on ticket {TicketId}, proceeding",
                ticketId);
        }
    }
}
