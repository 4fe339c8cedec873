/*
 * Moves a running timed session onto another timed product. The old timer is billed up to now and
 * stopped, and a new timer starts on the same entity at that instant, carrying over leftover
 * minutes. The station-type check, the billing and the new timer's construction happen before the
 * transaction. Inside it, the stop is claimed again, segment lines are added, the new timer is
 * added and the ticket is recalculated, all committed together. Events are published only after
 * the commit.
 */
using Microsoft.EntityFrameworkCore;

using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.POS.Services;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Commands;

public sealed class SwitchTimerCommandHandler : IRequestHandler<SwitchTimerCommand, TicketDto>
{
    private readonly ITenantDbContext db;
    private readonly TicketTimerWriter writer;
    private readonly ITimerCollisionDetector collisions;
    private readonly TimeProvider clock;

    public SwitchTimerCommandHandler(ITenantDbContext db, TicketTimerWriter writer,
        ITimerCollisionDetector collisions, TimeProvider clock)
    {
        this.db = db;
        this.writer = writer;
        this.collisions = collisions;
        this.clock = clock;
    }

    public async Task<TicketDto> Handle(SwitchTimerCommand request, CancellationToken ct)
    {
        var timer = await writer.LoadTimerAsync(request.TicketId, request.TimerId, ct);
        // This is an early check on the loaded state. The deciding check is the claim inside the
        // transaction.
        if (timer.State != "Running")
        {
            throw new DomainException("TIMER_NOT_RUNNING", "This session is not running.");
        }

        var newProduct = await writer.LoadTimedProductAsync(request.ProductId, ct);
        // Compatibility is the station type; timed products may leave it null, and two nulls
        // are compatible.
        var newStation = await db.Products.AsNoTracking()
            .Where(p => p.Id == timer.ProductId)
            .Select(p => new { p.StationEntityTypeId })
            .FirstOrDefaultAsync(ct);
        if (newStation is not null && newStation.StationEntityTypeId != newProduct.StationEntityTypeId)
        {
            throw new DomainException("TIMER_SWITCH_STATION_TYPE",
                "A session switches only to a timed product of the same station type.");
        }

        var ticket = await writer.LoadTicketAsync(request.TicketId, ct);
        TicketOperations.EnsureModifiableForSession(ticket);

        // One instant serves as both the old timer's stop and the new timer's start, so no minutes
        // fall between them.
        var stoppedAt = clock.GetUtcNow().UtcDateTime;
        var bill = await writer.BillAsync(timer, stoppedAt, ct);
        // The bill's clock skew is written back onto the request object before the warning is
        // raised.
        request.ClockSkew = bill.ClockSkew;
        writer.WarnSkew(timer, bill);

        var newTimer = await writer.NewTimerAsync(
            ticket, newProduct, timer.EntityId, stoppedAt,
            null, ct, timer.Id, Math.Max(0, bill.CarryMinutes));

        await using (var tx = await db.Database.BeginTransactionAsync(ct))
        {
            // If the claim fails, the exception leaves the using block without a commit, so no
            // segment lines and no new timer are saved.
            if (!await writer.ClaimStopAsync(timer, bill, stoppedAt, ct))
            {
                throw new DomainException("TIMER_NOT_RUNNING", "This session is not running.");
            }

            await writer.AddSegmentLinesAsync(ticket, timer, bill, stoppedAt, ct);
            db.TicketTimers.Add(newTimer);

            try
            {
                await writer.RecalculateAsync(ticket, ct);
            }
            catch (DbUpdateException ex) when (collisions.IsStationCollision(ex))
            {
                throw TicketTimerWriter.StationBusy(null, null);
            }

            await tx.CommitAsync(ct);
        }

        // This runs only after the transaction has been committed and disposed.
        await writer.AfterCommitAsync(ct);
        await writer.PublishAsync(ticket, newTimer.Id, "Switched", newProduct.Id, newTimer.EntityId,
            bill.BilledMinutes, ct);
        return await TicketOperations.ReloadAndMapAsync(db, request.TicketId, ct);
    }
}
