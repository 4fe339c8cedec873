/*
 * Bridges ticket state transitions to the rule engine. On each notification the handler first asks
 * the database whether the ticket has any entity link. It then publishes a TicketStateChangedEvent
 * that combines the notification's fields, that flag and the terminal id from the current tenant
 * service. The query and the publish share one try block, so a database error also skips the
 * engine event and is only logged.
 */
using Alnerio.Application.Automation.Events;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.POS.Events;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.EventHandlers;

public class TicketStateChangedDomainEventHandler : INotificationHandler<TicketStateChangedDomainEvent>
{
    private readonly IPublisher _publisher;
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<TicketStateChangedDomainEventHandler> _logger;

    public TicketStateChangedDomainEventHandler(IPublisher publisher, ICurrentTenantService tenant,
        ITenantDbContext db, ILogger<TicketStateChangedDomainEventHandler> logger)
    {
        _publisher = publisher;
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Forwards the domain state change to the rule engine. The terminal comes from the current
    /// tenant context; whether the ticket has entity links is read from the database.
    /// </summary>
    public async Task Handle(TicketStateChangedDomainEvent notification, CancellationToken ct)
    {
        try
        {
            // AnyAsync stops at the first match: the flag is true for one or more links and false
            // when the ticket has none, without loading the links.
            var hasEntityLinks = await _db.TicketEntityLinks.AnyAsync(l => l.TicketId == notification.TicketId, ct);
            await _publisher.Publish(new TicketStateChangedEvent(
                notification.TicketId, notification.TenantId, notification.BranchId, notification.UserId,
                notification.PreviousState, notification.NewState, notification.GrandTotal,
                notification.TotalPaid, notification.Currency, hasEntityLinks: hasEntityLinks, terminalId: _tenant.TerminalId,
                departmentId: notification.DepartmentId, ticketTypeId: notification.TicketTypeId), ct);
        }
        catch (Exception ex)
        {
            // The state change stays in effect even if the query or a rule throws.
            _logger.LogError(ex, "Rule engine event failed for TicketStateChanged {TicketId}, proceeding", notification.TicketId);
        }
    }
}
