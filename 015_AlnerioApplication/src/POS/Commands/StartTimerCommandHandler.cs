using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.Catalog;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Commands;

/// <summary>
/// Starts a timed session on a ticket. The work runs in a set order: replay check, validation,
/// station check, then the new session row; its lines are billed when it stops.
/// </summary>
public sealed class StartTimerCommandHandler(
    ITenantDbContext db, TicketTimerWriter writer,
    ITimerCollisionDetector collisions, TimeProvider clock)
    : IRequestHandler<StartTimerCommand, TicketDto>
{
    public async Task<TicketDto> Handle(StartTimerCommand request, CancellationToken ct)
    {
        // The key is trimmed before lookup and storage, so keys that differ only by surrounding
        // whitespace count as the same key.
        string? key = request.IdempotencyKey?.Trim();

        // Replay: an existing timer under the key must be the SAME session (ticket +
        // product + entity) — else 409 rather than returning someone else's timer as
        // this call's result.
        TicketDto? replay = string.IsNullOrEmpty(key) ? null : await ReplayAsync(request, key, ct);
        if (replay is not null)
            return replay;

        // When the request names no entity, a new one is generated; a replay naming none matches
        // the stored one.
        Guid entityId = request.EntityId ?? Guid.NewGuid();
        Ticket ticket = await writer.LoadTicketAsync(request.TicketId, ct);
        TicketOperations.EnsureModifiableForSession(ticket);
        Product product = await writer.LoadTimedProductAsync(request.ProductId, ct);
        // Collision: a station that already holds a running session refuses the new timer
        // instead of overlapping it.
        await writer.EnsureStationFreeAsync(entityId, ct);

        DateTime now = clock.GetUtcNow().UtcDateTime;
        TicketTimer timer = await writer.NewTimerAsync(ticket, product, entityId, now, key!, ct);
        db.TicketTimers.Add(timer);
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex) when (collisions.IsStationCollision(ex))
        {
            // Two starts both passed the read above; the partial unique index decides.
            throw TicketTimerWriter.StationBusy(null, null);
        }
        catch (DbUpdateException ex) when (collisions.IsIdempotencyCollision(ex) && !string.IsNullOrEmpty(key))
        {
            // A concurrent start under the same key won: answer as its replay.
            db.Entry(timer).State = EntityState.Detached;
            return await ReplayAsync(request, key, ct) ?? throw new DomainException("TIMER_START_FAILED", "The session could not be started.");
        }

        await writer.PublishAsync(ticket, timer.Id, "Started", product.Id, timer.EntityId, null, ct);
        return await TicketOperations.ReloadAndMapAsync(db, ticket.Id, ct);
    }

    /// <summary>An existing timer under the key is a REPLAY — valid only when it
    /// belongs to the same session; a mismatch means the key was reused for a
    /// different request, which is rejected rather than silently served.</summary>
    private async Task<TicketDto?> ReplayAsync(StartTimerCommand request, string key, CancellationToken ct)
    {
        // The lookup is by key alone, across all tickets, so a key reused on another ticket is
        // still detected.
        TicketTimer? existing = await db.TicketTimers.AsNoTracking()
            .FirstOrDefaultAsync(t => t.IdempotencyKey == key, ct);
        if (existing is null)
            return null;
        if (existing.TicketId != request.TicketId || existing.ProductId != request.ProductId
            || existing.EntityId != (request.EntityId ?? existing.EntityId))
        {
            string? number = await db.Tickets.AsNoTracking()
                .Where(t => t.Id == existing.TicketId).Select(t => t.DisplayNumber)
                .FirstOrDefaultAsync(ct);
            // The error carries the ticket that owns the key, not the requested one.
            throw IdempotencyKeyReused.For("session on ticket", existing.TicketId, number, "till");
        }
        return await TicketOperations.ReloadAndMapAsync(db, existing.TicketId, ct);
    }
}
