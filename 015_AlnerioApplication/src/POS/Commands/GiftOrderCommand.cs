/*
 * Gifts one order line on an open ticket and returns the refreshed ticket. The record carries the
 * ticket, the line and a reason, and requires a permission. The validator checks the ids and the
 * reason's length. The handler loads the ticket untracked and rejects it if closed or voided or if
 * the reason is blank. It then marks the line gifted and recomputes the ticket totals in one
 * transaction, and finally reloads the ticket for the response.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

public record GiftOrderCommand(Guid TicketId, Guid OrderLineId, string Reason)
    : IRequest<TicketDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "pos:gift_order";
}

public class GiftOrderCommandHandler : IRequestHandler<GiftOrderCommand, TicketDto>
{
    private readonly ITenantDbContext _db;
    private readonly AutoTaxService _autoTaxService;
    private readonly ILogger<GiftOrderCommandHandler> _logger;

    public GiftOrderCommandHandler(ITenantDbContext db, AutoTaxService autoTaxService, ILogger<GiftOrderCommandHandler> logger)
    {
        _db = db;
        _autoTaxService = autoTaxService;
        _logger = logger;
    }

    public async Task<TicketDto> Handle(GiftOrderCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Gifting order line {OrderLineId} on ticket {TicketId}",
            request.OrderLineId, request.TicketId);

        // The ticket is read without tracking, so edits to this instance are not saved by the
        // context's change tracking. Totals are written through PersistRecalculatedTotalsAsync
        // instead.
        var ticket = await _db.Tickets.AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == request.TicketId, ct)
            ?? throw new NotFoundException("Ticket", request.TicketId);

        TicketOperations.EnsureNotClosedOrVoided(ticket);

        // The validator's NotEmpty allows whitespace-only text, so this check also catches a
        // reason such as "   ".
        if (string.IsNullOrWhiteSpace(request.Reason))
            throw new DomainException("GIFT_REASON_REQUIRED", "A reason is required to gift an order.");

        // Matching on TicketId too means a line from another ticket yields ORDER_NOT_FOUND instead
        // of being gifted.
        var orderLine = await _db.OrderLines
            .FirstOrDefaultAsync(o => o.Id == request.OrderLineId && o.TicketId == request.TicketId, ct)
            ?? throw new DomainException("ORDER_NOT_FOUND", $"Order line {request.OrderLineId} not found on this ticket.");

        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        orderLine.Gift();
        // Saving before recalculating lets the subtotal recalculation, which receives the context
        // rather than the line, see the gifted state.
        await _db.SaveChangesAsync(ct);

        var activeSubtotal = await TicketOperations.RecalculateActiveSubtotalAsync(_db, request.TicketId, ct);
        await TicketOperations.PersistRecalculatedTotalsAsync(_db, _autoTaxService, ticket, activeSubtotal, ct);

        // If any earlier step throws, the transaction is disposed uncommitted, so the gift and the
        // new totals are discarded together.
        await tx.CommitAsync(ct);

        _logger.LogInformation("Order line {OrderLineId} gifted on ticket {TicketId}",
            request.OrderLineId, request.TicketId);

        return await TicketOperations.ReloadAndMapAsync(_db, request.TicketId, ct);
    }
}

public class GiftOrderCommandValidator : AbstractValidator<GiftOrderCommand>
{
    public GiftOrderCommandValidator()
    {
        RuleFor(x => x.TicketId).NotEmpty().WithMessage("Ticket ID is required.");
        RuleFor(x => x.OrderLineId).NotEmpty().WithMessage("Order line ID is required.");
        RuleFor(x => x.Reason).NotEmpty().WithMessage("A reason is required for gifting an order.")
            .MaximumLength(500).WithMessage("Reason must not exceed 500 characters.");
    }
}
