/*
 * Marks every kitchen display ticket linked to a POS ticket, other than Served or Voided ones, as
 * rush, then pushes the updated tickets to their stations. It first confirms the POS ticket
 * exists. It then loads the matching KDS tickets with their order lines, calls SetRush on each and
 * saves them all in one save. Only after that does it resolve an optional notification service and
 * send one update per KDS ticket. A failed push is logged and skipped, so the saved rush state
 * stands.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Exceptions;
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.KDS.Interfaces;
using Alnerio.Application.KDS.DTOs;
using Alnerio.Mediation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Alnerio.Domain.Common;
using Alnerio.Domain.KDS.Enums;

namespace Alnerio.Application.POS.Commands;

/// <summary>
/// Handler for marking a ticket's open KDS tickets as rush.
/// </summary>
public class MarkTicketRushCommandHandler : IRequestHandler<MarkTicketRushCommand>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _currentTenant;
    /// <summary>
    /// Used only to resolve the notification service at call time, so the handler still works when
    /// no such service is registered.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ILogger<MarkTicketRushCommandHandler> _logger;

    public MarkTicketRushCommandHandler(
        ITenantDbContext db,
        ICurrentTenantService currentTenant,
        IServiceProvider services,
        ILogger<MarkTicketRushCommandHandler> logger)
    {
        _db = db;
        _currentTenant = currentTenant;
        _services = services;
        _logger = logger;
    }

    public async Task Handle(MarkTicketRushCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Marking ticket {TicketId} as rush from POS", request.TicketId);

        // Validate ticket exists
        if (!await _db.Tickets.AsNoTracking().AnyAsync(t => t.Id == request.TicketId, ct))
            throw new NotFoundException("Ticket", request.TicketId);

        // Find all non-terminal KDS tickets linked to this POS ticket
        var kdsTickets = await _db.KdsTickets
            .Include(kt => kt.OrderLines)
            .Where(kt => kt.TicketId == request.TicketId
                && kt.State != KdsTicketState.Served
                && kt.State != KdsTicketState.Voided)
            .ToListAsync(ct);

        // Having no open KDS tickets is not an error: nothing is saved, no push is sent and the
        // closing count log is skipped.
        if (kdsTickets.Count == 0)
        {
            _logger.LogDebug("No active KDS tickets found for ticket {TicketId}", request.TicketId);
            return;
        }

        foreach (var kdsTicket in kdsTickets)
        {
            // The entities are tracked because this query has no AsNoTracking, so the rush change
            // is picked up by the single save below.
            kdsTicket.SetRush();
        }

        // Saving before notifying means stations only hear about persisted state; if the save
        // throws, no push is sent.
        await _db.SaveChangesAsync(ct);

        // Push notifications to the stations
        var kdsNotify = _services.GetService<IKdsNotificationService>();
        // GetService returns null when the service is not registered; the rush is then saved but
        // never pushed.
        if (kdsNotify != null)
        {
            var tenantId = _currentTenant.TenantId;
            foreach (var kdsTicket in kdsTickets)
            {
                try
                {
                    // The DTO is built from the in-memory entity after the save. Order lines are
                    // sorted by SortOrder, so lines with SortOrder 2 and 1 are sent as 1 then 2.
                    // Voided lines are kept and carry their IsVoided flag.
                    var ticketDto = new KdsTicketDto(
                        kdsTicket.Id, kdsTicket.StationId,
                        kdsTicket.TicketId, kdsTicket.TicketNumber,
                        kdsTicket.DisplayNumber,
                        kdsTicket.State.ToString(), kdsTicket.Priority.ToString(),
                        kdsTicket.CreatedByUserName,
                        kdsTicket.CreatedAt, kdsTicket.StartedAt,
                        kdsTicket.ReadyAt, kdsTicket.ServedAt, kdsTicket.VoidedAt,
                        kdsTicket.ModifiedAt,
                        kdsTicket.EntityId, kdsTicket.EntityTypeName, kdsTicket.EntityName,
                        kdsTicket.OrderLines.OrderBy(ol => ol.SortOrder).Select(ol => new KdsOrderLineDto(
                            ol.Id, ol.OrderLineId, ol.ProductNameAr, ol.ProductNameEn,
                            ol.Quantity, ol.ModifiersJson, ol.CustomizationsJson,
                            ol.Notes, ol.SortOrder, ol.IsVoided,
                            ol.UnitCode)).ToList());

                    // Each update goes to that KDS ticket's own station, so a POS ticket split
                    // across three stations produces three separate pushes.
                    await kdsNotify.SendTicketUpdatedAsync(tenantId, kdsTicket.StationId, ticketDto, ct);
                }
                catch (Exception ex)
                {
                    // Catching per ticket lets the remaining pushes continue after one fails.
                    _logger.LogWarning(ex,
                        "Failed to push KDS rush notification for KDS ticket {KdsTicketId}", kdsTicket.Id);
                }
            }
        }

        // The count is the number of tickets marked rush, whether or not their pushes succeeded.
        _logger.LogInformation("Marked {Count} KDS tickets as rush for ticket {TicketId}",
            kdsTickets.Count, request.TicketId);
    }
}
