using Alnerio.Application.Automation.Events;
using Alnerio.Application.Common.Deferred;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Automation.StatusGroups;

/// <summary>
/// After a ticket change committed: either record the change for deferred delivery, or push the new chip to
/// everyone who sees the ticket and publish <c>TicketStatusChanged</c> to the rule engine.
/// </summary>
/// <remarks>
/// Failures of the read, the push and the publish are logged and swallowed; none of them reaches the caller.
/// </remarks>
public class TicketStatusEvents
{
    private readonly Common.Interfaces.ITenantDbContext _db;
    private readonly Mediation.IPublisher _publisher;
    private readonly Notifications.IUserNotificationService _push;
    private readonly DeferredEvents _deferred;
    private readonly ILogger<TicketStatusEvents> _logger;

    public TicketStatusEvents(
        Common.Interfaces.ITenantDbContext db, Mediation.IPublisher publisher,
        Notifications.IUserNotificationService push, DeferredEvents deferred, ILogger<TicketStatusEvents> logger)
    {
        _db = db; _publisher = publisher; _push = push; _deferred = deferred; _logger = logger;
    }

    public async Task PublishAsync(Guid ticketId, TicketStatusChangeResult result, Guid userId,
        Guid? terminalId, CancellationToken ct)
    {
        // One read of the ticket row serves the scope, the push and the rule engine; the chip's codes and
        // changedAt come from the change result.
        TicketFacts? facts;
        try
        {
            facts = await _db.Tickets.AsNoTracking()
                .Where(t => t.Id == ticketId)
                .Select(t => new TicketFacts(t.TenantId, t.BranchId, t.State, t.TicketTypeId, t.DepartmentId))
                .FirstOrDefaultAsync(ct);
        }
        catch (Exception ex)
        {
            // Returning here keeps the caller's committed change intact; without facts neither the
            // scope nor the event fields can be filled.
            _logger.LogError(ex, "Could not read ticket {TicketId} after its status change; no event or push", ticketId);
            return;
        }
        // A missing row is not an error: the change may have committed and the ticket been removed
        // since, so a warning suffices and nothing is emitted.
        if (facts is null)
        {
            _logger.LogWarning("Ticket {TicketId} vanished after its status change; no event or push", ticketId);
            return;
        }

        // When deferral is required, the written record is the delivery: neither the push nor the event goes out here.
        if (_deferred.MustDefer)
        {
            // Only the chip's values go into the record; the previous code and source come from
            // the result itself.
            var chip = result.Current;
            await _deferred.WriteAsync(new TicketStatusChangedPayloadV1(
                Scope: new DeferredScope(facts.TenantId, facts.BranchId, userId, terminalId),
                TicketGuid: ticketId, TicketState: facts.State, TicketTypeId: facts.TicketTypeId, DepartmentId: facts.DepartmentId,
                GroupId: chip.GroupId, StateId: chip.StateId, GroupCode: chip.GroupCode, Code: chip.StateCode,
                PreviousCode: result.PreviousCode, IsTerminal: chip.IsTerminal,
                Source: result.Source, ChangedAt: chip.ChangedAt), ct);
            // Returning skips both the push and the publish, so a deferred change is never
            // delivered twice.
            return;
        }
        else try
        {
            // The push runs before the publish, and its failure is logged without stopping the
            // rule engine event.
            await _push.SendTicketStatusChangedAsync(facts.TenantId, new Notifications.TicketStatusChangedNotification(
                ticketId, facts.BranchId, result.Current.GroupId, result.Current.StateId,
                result.Current.GroupCode, result.Current.StateCode, result.Current.ChangedAt), ct);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Status push failed for ticket {TicketId}", ticketId); }

        // This block runs whenever deferral was not required, whether or not the push succeeded.
        try
        {
            // State, type and department come from the fresh read rather than the result, so rules
            // see the row as committed.
            await _publisher.Publish(new TicketStatusChangedEvent(
                ticketId, facts.TenantId, facts.BranchId, userId, facts.State, facts.TicketTypeId, facts.DepartmentId, terminalId,
                result.Current.GroupCode, result.Current.StateCode, result.PreviousCode,
                result.Current.IsTerminal, result.Source), ct);
        }
        catch (Exception ex) { _logger.LogError(ex, "Rule engine event failed for TicketStatusChanged on ticket {TicketId}, proceeding", ticketId); }
    }

    /// <summary>The ticket's scope and facts as one read — exactly what the three emission points share.</summary>
    private sealed record TicketFacts(Guid TenantId, Guid BranchId, string State, Guid TicketTypeId, Guid? DepartmentId);
}
