using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Hubs;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.Catalog;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.POS;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Commands;

/// <summary>
/// Starts a timed session on a ticket. The work runs in a set order: replay check, validation,
/// pricing guard, start claim, collision check, then a transaction for lines and mint, and only
/// then the product flows.
/// </summary>
public sealed class StartTimerCommandHandler(
    ITenantDbContext db, TicketTimerWriter writer,
    ITimerCollisionDetector collisions, IMediator mediator, TimeProvider clock)
    : IRequestHandler<StartTimerCommand, TicketDto>
{
    public async Task<TicketDto> Handle(StartTimerCommand request, CancellationToken ct)
    {
        // The key is trimmed before lookup and storage, so keys that differ only by surrounding
        // whitespace count as the same key.
        string key = request.IdempotencyKey.Trim();

        // Replay: an existing timer under the key must be the SAME session (ticket +
        // product + entity) — else 409 rather than returning someone else's timer as
        // this call's result.
        TicketDto? replay = await ReplayAsync(request, key, ct);
        if (replay is not null)
            return replay;

        // When the request names no entity, a new one is generated. A replay of such a request
        // compares a null EntityId against the stored one, so it does not count as the same
        // session.
        Guid entityId = request.EntityId ?? Guid.NewGuid();
        Ticket ticket = await writer.LoadTicketAsync(request.TicketId, ct);
        TicketOperations.EnsureTimerTicket(ticket, TicketState.Open);
        // The state is captured before any transition, so the start claim below can match on the
        // state that was validated.
        string validatedState = ticket.State;
        // The spec is validated only for non-tab tickets. Tabs skip it.
        if (!ticket.IsTab)
        {
            request.ValidateSpec();
        }
        Product product = await db.Products.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == request.ProductId && p.IsActive, ct)
            ?? throw new EntityNotFoundException(nameof(Product), request.ProductId);

        DateTime now = clock.GetUtcNow().UtcDateTime;
        TicketTimer timer = new(key, request.TicketId, product.Id, product.Name, entityId,
            request.RemoteSessionId, request.RemoteContactId, request.RemoteProvider,
            request.BillingMode, ticket.PricingContextId, ticket.TimezoneId, now);
        // Prepaid packages debit up front. Every other billing mode only applies the planned spec.
        if (request.BillingMode == TimerBillingMode.PrepaidPackage)
            await writer.PrepaidDebitAsync(timer, ct);
        else
            writer.ApplySpec(timer);
        // Free sessions and convert paths skip the interim-day price check. Every other start is
        // refused before the ticket changes state.
        if (!timer.IsFreeSession && request.ConvertPath is null &&
            writer.HasMisboundInterimDay(timer.AnchorAt!.Value, timer.PlannedSpec!, ticket.PricingContextId, ticket.TimezoneId))
        {
            string message = "A rate day that resolves cheaper before the end of this session is "
                             + "not supported — pick a later start time or split the session.";
            throw new PriceConflictException("timer.misbound_interim_day", message);
        }

        bool opened = false;
        // Only an Open ticket moves to InProgress. The claim then expects "Open" as the prior
        // state rather than the validated one.
        if (ticket.State == TicketState.Open)
        {
            ticket.TransitionTo(TicketState.InProgress);
            writer.MarkStart(ticket);
            opened = true;
        }
        await writer.ClaimStartAsync(ticket, request.AsOf, ct, s =>
            s.SetProperty(t => t.State, opened ? "Open" : validatedState));

        // Collision: an in-flight exclusive session stops the new timer instead of
        // overlapping it.
        if (await collisions.CollidesAsync(product, entityId, timer.AnchorAt!.Value, ct))
        {
            // A colliding timer must not mint. The ticket is saved only if this call opened it,
            // and no lines are added.
            timer.SuppressMint();
            await collisions.OnCollisionAsync(ticket, timer, now, ct);
            await writer.SaveCollisionAsync(opened ? ticket : null, ct);
            return await TicketOperations.ReloadAndMapAsync(db, ticket.Id, ct);
        }

        // Transaction owner for the mint (a nested save would otherwise commit alone).
        bool postRunning = product.OnStartTimerFlow is FlowStepValue.Running;
        Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? tx = await db.Database.BeginTransactionAsync(ct);
        try
        {
            (DateTime from, DateTime to) = await writer.WindowAsync(timer, request.Orders, ct);
            await writer.AddTimerLinesAsync(ticket, timer, product, from, to, ct);
            await writer.MintAsync(ticket, timer, product, mediatorOpened: !postRunning, ct);
            await writer.RecalculateAsync(ticket, ct);
            await tx.CommitAsync(ct);
        }
        finally { await tx.DisposeAsync(); }

        // Product flows: on_start_timer decides this call's response; on_running runs
        // after the commit. Absent flows → the reloaded ticket.
        if (await writer.DispatchProductAsync(product, "on_start_timer", ticket, timer.PlannedSpec, false, ct) is { } openDelivery)
            return mediator.TryGetDeliveryPayload(openDelivery, out TicketDto? sd) && sd is not null
                ? sd : await TicketOperations.ReloadAndMapAsync(db, ticket.Id, ct);

        // on_running is dispatched only when no on_start_timer delivery was found. Its payload is
        // returned only if it maps to a TicketDto, and otherwise the reloaded ticket is returned.
        if (await writer.DispatchProductAsync(product, "on_running", ticket,
                timer.PlannedSpec, true, ct) is { } runDelivery
            && mediator.TryGetDeliveryPayload(runDelivery, out TicketDto? runDto) && runDto is not null)
            return runDto;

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
            || existing.EntityId != request.EntityId)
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
