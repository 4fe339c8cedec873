using Alnerio.Application.Catalog.DailyAvailability;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.KDS.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Aggregates;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

public partial class VoidOrderCommandHandler
{
    /// <summary>
    /// One attempt of the void: the line is voided, its daily stock returned, its kitchen lines
    /// marked voided and the ticket totals recalculated in one transaction; the kitchen is told
    /// and a sent line gets its void slip after the commit.
    /// </summary>
    private async Task<TicketDto> AttemptAsync(VoidOrderCommand request, AvailabilityPending pending, CancellationToken ct)
    {
        _logger.LogInformation("Voiding order line {OrderLineId} on ticket {TicketId}",
            request.OrderLineId, request.TicketId);

        var ticket = await _db.Tickets.AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == request.TicketId, ct)
            ?? throw new NotFoundException(nameof(Ticket), request.TicketId);
        TicketOperations.EnsureNotClosedOrVoided(ticket);

        if (string.IsNullOrWhiteSpace(request.Reason))
            throw new DomainException("VOID_REASON_REQUIRED", "A reason is required to void an order.");

        var orderLine = await _db.OrderLines
            .FirstOrDefaultAsync(o => o.Id == request.OrderLineId && o.TicketId == request.TicketId, ct)
            ?? throw new DomainException("ORDER_NOT_FOUND", $"Order line {request.OrderLineId} not found on this ticket.");

        List<(Guid StationId, Guid KdsTicketId)> kitchenCards;
        await using (var tx = await _db.Database.BeginTransactionAsync(ct))
        {
            await _availability.RefreshLineAsync(orderLine, ticket.BranchId, ct, lockRow: true);
            // Voiding returns the line's daily stock, like removing it does.
            if (orderLine.IsDailyCounted)
                await _availability.MoveAsync(orderLine, ticket.BranchId, 0m, false, pending, ct);

            orderLine.Void();

            var kdsLines = await _db.KdsOrderLines
                .Where(l => l.OrderLineId == orderLine.Id && !l.IsVoided)
                .ToListAsync(ct);
            foreach (var kdsLine in kdsLines)
                kdsLine.MarkVoided();
            var cardIds = kdsLines.Select(l => l.KdsTicketId).Distinct().ToList();
            kitchenCards = (await _db.KdsTickets.AsNoTracking()
                    .Where(k => cardIds.Contains(k.Id))
                    .Select(k => new { k.StationId, k.Id })
                    .ToListAsync(ct))
                .Select(k => (k.StationId, k.Id))
                .ToList();

            // Saved before recalculating so the subtotal query reads the voided state.
            await _db.SaveChangesAsync(ct);

            var subtotal = await TicketOperations.RecalculateActiveSubtotalAsync(_db, request.TicketId, ct);
            await TicketOperations.PersistRecalculatedTotalsAsync(_db, _autoTaxService, ticket, subtotal, ct);

            await tx.CommitAsync(ct);
        }

        // The kitchen is told only after the commit, so a rolled-back void never reaches a screen.
        var kds = _serviceProvider.GetService<IKdsNotificationService>();
        if (kds is not null)
        {
            foreach (var (stationId, kdsTicketId) in kitchenCards)
            {
                try
                {
                    await kds.SendOrderLineVoidedAsync(ticket.TenantId, stationId, kdsTicketId, orderLine.Id, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Kitchen display was not told of voided line {OrderLineId}", orderLine.Id);
                }
            }
        }

        // Only a line the kitchen already received needs a void slip.
        if (orderLine.SentAt is not null)
            await PrintKitchenVoidSlipAsync(ticket.Id, orderLine.Id, ct);

        _logger.LogInformation("Order line {OrderLineId} voided on ticket {TicketId}",
            request.OrderLineId, request.TicketId);

        return await TicketOperations.ReloadAndMapAsync(
            _db, request.TicketId, ct, await _availability.TodayAsync(ct), true,
            [orderLine.ProductId]);
    }
}
