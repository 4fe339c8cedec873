using Microsoft.Extensions.Logging.Abstractions;

using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.POS;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Commands;

/// <summary>
/// Stops a running timer and bills the elapsed time. It is idempotent on timers that are already
/// stopped.
/// </summary>
public sealed class StopTimerCommandHandler(
    ITenantDbContext db, TicketTimerWriter writer, TimeProvider clock)
    : IRequestHandler<StopTimerCommand, TicketDto>
{
    public async Task<TicketDto> Handle(StopTimerCommand request, CancellationToken ct)
    {
        TicketTimer timer = await writer.LoadTimerAsync(request.TicketId, request.TimerId, ct);
        // Already stopped (the remote clock auto-stopped it first, or a retry) → 204
        // no-op, so a till Stop never 409s when the clock already ended the session.
        if (timer.State != TicketTimerStates.Running)
            return await TicketOperations.ReloadAndMapAsync(db, request.TicketId, ct);

        Ticket ticket = await writer.LoadTicketAsync(request.TicketId, ct);
        // The closed/voided check runs only for running timers. A stopped timer returns before it,
        // even on a closed ticket.
        TicketOperations.EnsureNotClosedOrVoided(ticket);
        DateTime now = clock.GetUtcNow().UtcDateTime;
        // The bill is computed before the transaction, so a stop that loses the race still
        // computes a bill but never stores it.
        TimedBill bill = await writer.BillAsync(timer, now, ct);
        // The skew is written back onto the request, so later stages can read it.
        request.ClockSkew = bill.ClockSkew;
        writer.WarnSkew(timer, bill);

        // Claim + segment insert + recalc in ONE transaction: the loser of a
        // concurrent Stop-vs-auto-stop race must leave NOTHING committed — a late
        // StopTimerCommand must not insert a second segment. AfterCommit runs after
        // the owned transaction's commit.
        Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct);
        try
        {
            // A false result means another stop already claimed the timer.
            if (!await writer.ClaimStopAsync(timer, bill, now, ct))
            {
                // LOST the race → no segment, no AfterCommit: the transaction closes
                // empty. Re-read so the caller sees the terminal state.
                await tx.RollbackAsync(ct);
                return await TicketOperations.ReloadAndMapAsync(db, request.TicketId, ct);
            }

            await writer.AddSegmentLinesAsync(ticket, timer, bill, now, ct);
            await writer.RecalculateAsync(ticket, ct);
            await tx.CommitAsync(ct);
        }
        finally { await tx.DisposeAsync(); }

        // These run only after a successful commit. A stop that lost the race publishes nothing.
        await writer.AfterCommitAsync(ct);
        await writer.PublishAsync(ticket, timer.Id, "Stopped", timer.ProductId, timer.EntityId,
            bill.BilledMinutes, ct);
        return await TicketOperations.ReloadAndMapAsync(db, request.TicketId, ct);
    }
}
