using Alnerio.Application.Automation.Events;
using Alnerio.Application.Common;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Events;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.POS.Services;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

/// <summary>
/// Moves Draft lines to <c>Sent</c> — everything on the ticket when <see cref="OrderLineIds"/> is
/// null, otherwise only the named lines. Idempotent on the lines it doesn't touch: a printer with a
/// paper jam can re-fire this and it's safe.
/// </summary>
public record SendOrdersCommand(Guid TicketId, IReadOnlyList<Guid>? OrderLineIds = null)
    : IRequest<TicketDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "pos:create_ticket";
}

public class SendOrdersCommandHandler : IRequestHandler<SendOrdersCommand, TicketDto>
{
    private readonly ITenantDbContext _db;
    private readonly IMediator _mediator;
    private readonly ICurrentTenantService _tenant;
    private readonly ILogger<SendOrdersCommandHandler> _logger;

    public SendOrdersCommandHandler(
        ITenantDbContext db,
        IMediator mediator,
        ICurrentTenantService tenant,
        ILogger<SendOrdersCommandHandler> logger)
    {
        _db = db;
        _mediator = mediator;
        _tenant = tenant;
        _logger = logger;
    }

    public async Task<TicketDto> Handle(SendOrdersCommand request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Sending orders for ticket {TicketId}, line filter count = {Count}",
            request.TicketId, request.OrderLineIds?.Count ?? 0);

        // Modifiers and recipe customisations are loaded with the lines so the per-line events and
        // the reloaded ticket see them, and a missing ticket becomes a not-found error before any
        // check runs.
        var ticket = await _db.Tickets
            .Include(t => t.OrderLines).ThenInclude(o => o.Modifiers)
            .Include(t => t.OrderLines).ThenInclude(o => o.RecipeCustomizations)
            .FirstOrDefaultAsync(t => t.Id == request.TicketId, ct)
            ?? throw new NotFoundException(nameof(Ticket), request.TicketId);

        // Checks run in this order, and every one of them happens before anything is marked sent.
        // A failure at any step leaves the lines as Draft with nothing written.
        TicketOperations.EnsureNotClosedOrVoided(ticket);

        // This lists the required fields the ticket type still lacks. A non-empty list is thrown
        // back whole, so the caller can ask for all of them at once.
        var missing = TicketTypeRequirementChecker.Check(ticket);
        if (missing.Count > 0)
            throw new TicketRequiresFieldsException(missing);

        await TicketEntityRequirements.EnsureAsync(_db, ticket, ct);

        // Only the lines that actually moved are returned. Lines that were already sent or
        // filtered out never reach the events below.
        var sent = ticket.MarkOrdersSent(request.OrderLineIds);

        // Nothing left to send (already-sent or filtered-out) — don't touch the DB or fire events.
        if (sent.Count == 0)
        {
            _logger.LogInformation("No unsent lines matched on ticket {TicketId}; nothing to do", request.TicketId);
            return await TicketOperations.ReloadAndMapAsync(_db, request.TicketId, ct);
        }

        // Stamp the first-fire time. MarkOrdersSent already set it on the domain object only if it was
        // null; this ensures the DB row gets it once, so a later resend never moves it.
        _db.Entry(ticket).Property(t => t.SentToKitchenAt).IsModified = true;

        // OrdersSent fires once per fire — the automation AttachPrintJobs/PublishToPrintExchanges step belongs here.
        try
        {
            // This event is published before the save, so the one event covers every line in this
            // send. It is swallowed on ordinary failure, but cancellation and a rule refusal still
            // propagate and abort the send, because the save below never runs.
            await _mediator.Publish(new OrdersSentEvent(
                ticket.Id, ticket.TenantId, ticket.BranchId, _tenant.UserId,
                ticket.TicketTypeId, ticket.DepartmentId, _tenant.TerminalId, sent.Select(l => l.Id).ToList()), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not Alnerio.RuleEngine.Abstractions.RuleActionRefusedException)
        {
            _logger.LogError(ex, "Rule engine failed for OrdersSent on ticket {TicketId}; the send still commits", request.TicketId);
        }

        // Only this save commits the lines as sent. Anything that throws before it leaves the
        // database untouched.
        await _db.SaveChangesAsync(ct);

        // Per-line events go AFTER the transaction commits — they fan out to the FSM advance and side-
        // effecting automation, which must never see a ticket the DB hasn't got. A failure here doesn't
        // undo the send: the rule engine is best-effort, and rolling back a committed send because a
        // printer glitched is worse than a missed automation.
        foreach (var line in sent)
        {
            try
            {
                // One event is raised per sent line. Each carries the line's state after the send
                // and the department and ticket type as they are at this point.
                await _mediator.Publish(new OrderSubmittedEvent(
                    ticket.Id, ticket.TenantId, ticket.BranchId, _tenant.UserId,
                    line.Id, line.ProductId, line.ProductNameAr, line.Quantity,
                    line.State, ticket.DepartmentId, ticket.TicketTypeId), ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Rule engine failed for OrderSubmitted on ticket {TicketId} line {OrderLineId}; DB state is committed",
                    request.TicketId, line.Id);
            }
        }

        _logger.LogInformation("Sent {Count} line(s) on ticket {TicketId}", sent.Count, request.TicketId);
        // The ticket is reloaded rather than mapped from the tracked entity, so the caller gets
        // what the database now holds.
        return await TicketOperations.ReloadAndMapAsync(_db, request.TicketId, ct);
    }
}
