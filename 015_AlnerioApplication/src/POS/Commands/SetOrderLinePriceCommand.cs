/*
 * Changes the unit price of one order line and keeps the ticket totals in step with it. The
 * validator limits the price to 0 through 9,999,999. The handler checks the ticket untracked,
 * loads the line for that ticket and requires its state to be "New". Inside one database
 * transaction it saves the price, recomputes the active subtotal from the database and persists
 * new totals through AutoTaxService. After the commit it runs the status follow-up's pending work
 * and returns the reloaded ticket.
 */
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using FluentValidation;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

/// <summary>
/// Overrides the unit price of an existing active order line, then recalculates
/// the active subtotal and recomputes the ticket totals via <see cref="AutoTaxService"/>.
/// The line's quantity is unchanged.
/// </summary>
public record SetOrderLinePriceCommand(
    Guid TicketId,
    Guid OrderLineId,
    decimal UnitPrice) : IRequest<TicketDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// This is an explicit interface implementation, so the permission string is reachable only
    /// through IRequirePermission and not as a public member of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:change_price";
}

public class SetOrderLinePriceCommandValidator : AbstractValidator<SetOrderLinePriceCommand>
{
    /// <summary>
    /// Both bounds are inclusive: 0 and 9,999,999 pass, while -0.01 and 10,000,000 fail.
    /// </summary>
    private const decimal MaxUnitPrice = 9_999_999m;

    public SetOrderLinePriceCommandValidator()
    {
        RuleFor(x => x.TicketId).NotEmpty().WithMessage("Ticket ID is required.");
        RuleFor(x => x.OrderLineId).NotEmpty().WithMessage("Order line ID is required.");
        RuleFor(x => x.UnitPrice)
            .GreaterThanOrEqualTo(0m).WithMessage("Unit price cannot be negative.")
            .LessThanOrEqualTo(MaxUnitPrice).WithMessage("Unit price is unreasonably large.");
    }
}

public class SetOrderLinePriceCommandHandler : IRequestHandler<SetOrderLinePriceCommand, TicketDto>
{
    private readonly ITenantDbContext _db;
    private readonly AutoTaxService _autoTaxService;
    /// <summary>
    /// The same instance is handed to PersistRecalculatedTotalsAsync and later drained by
    /// AfterCommitPendingAsync.
    /// </summary>
    private readonly TicketStatusFollow _follow;
    private readonly ILogger<SetOrderLinePriceCommandHandler> _logger;

    public SetOrderLinePriceCommandHandler(
        ITenantDbContext db,
        AutoTaxService autoTaxService,
        TicketStatusFollow follow,
        ILogger<SetOrderLinePriceCommandHandler> logger)
    {
        _db = db;
        _autoTaxService = autoTaxService;
        _follow = follow;
        _logger = logger;
    }

    public async Task<TicketDto> Handle(SetOrderLinePriceCommand request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Setting unit price {UnitPrice} on order line {OrderLineId} of ticket {TicketId}",
            request.UnitPrice, request.OrderLineId, request.TicketId);

        // This snapshot is read before the price change and is passed as-is to
        // PersistRecalculatedTotalsAsync further down.
        var ticketInfo = await _db.Tickets
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == request.TicketId, ct)
            ?? throw new NotFoundException("Ticket", request.TicketId);
        TicketOperations.EnsureModifiable(ticketInfo);

        // A missing line, or a line on a different ticket, raises DomainException with
        // ORDER_NOT_FOUND, unlike the ticket lookup, which raises NotFoundException.
        var line = await _db.OrderLines
            .FirstOrDefaultAsync(o => o.Id == request.OrderLineId && o.TicketId == request.TicketId, ct)
            ?? throw new DomainException("ORDER_NOT_FOUND", $"Order line {request.OrderLineId} not found on this ticket.");

        // The comparison is an exact, case-sensitive string match. Any other state is rejected
        // before a transaction is opened.
        if (line.State != "New")
            throw new DomainException("ORDER_NOT_NEW", "Only active (non-voided, non-gifted) items can have their price changed.");

        // With await using, the transaction is disposed when the scope exits. If an exception
        // occurs before CommitAsync, it is rolled back, discarding the price save and the totals.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        line.SetUnitPrice(request.UnitPrice);

        // The price is saved first so the subtotal recalculation, which receives only the context
        // and ticket ID, can read the new price.
        await _db.SaveChangesAsync(ct);

        var newSubtotal = await TicketOperations.RecalculateActiveSubtotalAsync(
            _db, request.TicketId, ct);

        await TicketOperations.PersistRecalculatedTotalsAsync(
            _db, _autoTaxService, ticketInfo, newSubtotal, ct,
            zeroTotalSettles: false, follow: _follow);

        await tx.CommitAsync(ct);
        _logger.LogInformation(
            "Order line {OrderLineId} price set; ticket {TicketId} subtotal {Subtotal}",
            request.OrderLineId, request.TicketId, newSubtotal);

        // This runs only after the commit succeeds, so follow-up work never acts on a price or
        // totals that were rolled back.
        await _follow.AfterCommitPendingAsync(ct);
        return await TicketOperations.ReloadAndMapAsync(_db, request.TicketId, ct);
    }
}
