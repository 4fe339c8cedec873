/*
 * Cancels a running timed session on a ticket without billing it. It requires a non-blank reason
 * and checks that the ticket is neither closed nor voided. It then marks the timer Cancelled with
 * zero billed minutes in one conditional database update, publishes a Cancelled event and returns
 * the reloaded ticket.
 */
using Microsoft.EntityFrameworkCore;

using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Entities;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Commands;

public sealed class CancelTimerCommandHandler : IRequestHandler<CancelTimerCommand, TicketDto>
{
    private readonly ITenantDbContext db;
    private readonly TicketTimerWriter writer;
    private readonly ICurrentTenantService tenant;
    private readonly TimeProvider clock;

    public CancelTimerCommandHandler(ITenantDbContext db, TicketTimerWriter writer,
        ICurrentTenantService tenant, TimeProvider clock)
    {
        this.db = db;
        this.writer = writer;
        this.tenant = tenant;
        this.clock = clock;
    }

    public async Task<TicketDto> Handle(CancelTimerCommand request, CancellationToken ct)
    {
        // A whitespace-only reason counts as missing. The accepted reason is stored trimmed.
        if (string.IsNullOrWhiteSpace(request.Reason))
        {
            throw new DomainException("TIMER_CANCEL_REASON_REQUIRED", "A reason is required to cancel a session.");
        }

        // The timer is looked up by the ticket id together with its own id, through the same
        // writer that loads the ticket.
        var timer = await writer.LoadTimerAsync(request.TicketId, request.TimerId, ct);
        var ticket = await writer.LoadTicketAsync(request.TicketId, ct);

        TicketOperations.EnsureNotClosedOrVoided(ticket);

        // The session simply ends without a charge.
        var now = clock.GetUtcNow().UtcDateTime;
        var reason = request.Reason.Trim();

        // The update runs directly in the database and matches only while State is still Running,
        // so the check and the write happen in one statement. A concurrent cancel or stop that got
        // there first leaves no matching row.
        var rows = await db.TicketTimers
            .Where(t => t.Id == timer.Id && t.State == "Running")
            .ExecuteUpdateAsync(s => s
                .SetProperty(t => t.State, "Cancelled")
                .SetProperty(t => t.StoppedAt, now)
                .SetProperty(t => t.StoppedByUserId, tenant.UserId)
                .SetProperty(t => t.BilledMinutes, 0)
                .SetProperty(t => t.CancelReason, reason), ct);
        // Zero rows means the timer was no longer Running, either before this request or between
        // the load and the update.
        if (rows == 0)
        {
            throw new DomainException("TIMER_NOT_RUNNING", "This session is not running.");
        }

        // The event is published only after the update succeeded. It reports 0 billed minutes to
        // match the stored value.
        await writer.PublishAsync(ticket, timer.Id, "Cancelled", timer.ProductId, timer.EntityId, 0, ct);
        return await TicketOperations.ReloadAndMapAsync(db, request.TicketId, ct);
    }
}
