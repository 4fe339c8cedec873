/*
 * Removes one entity link from an open ticket and returns the reloaded ticket as a DTO. The
 * handler loads the ticket with its links and rejects it if it is closed or voided. It then finds
 * the link on that ticket and runs the station timer guard for the linked entity. For a ticket
 * with payments, it checks the entity requirements against the links that would remain. It
 * prepares the entity release, removes the link and saves. Notifications are published only after
 * that commit. The validator rejects empty IDs before the handler runs.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Notifications;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Mapping;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

public record UnlinkEntityCommand(Guid TicketId, Guid LinkId, bool ConfirmMissingEntities = false)
    : IRequest<TicketDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Unlinking is gated by the same permission string used for creating tickets, not by a
    /// separate unlink permission.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:create_ticket";
}

public class UnlinkEntityCommandHandler : IRequestHandler<UnlinkEntityCommand, TicketDto>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly IUserNotificationService _notifications;
    private readonly IPublisher _publisher;
    private readonly ILogger<UnlinkEntityCommandHandler> _logger;

    public UnlinkEntityCommandHandler(
        ITenantDbContext db,
        ICurrentTenantService tenant,
        IUserNotificationService notifications,
        IPublisher publisher,
        ILogger<UnlinkEntityCommandHandler> logger)
    {
        _db = db;
        _tenant = tenant;
        _notifications = notifications;
        _publisher = publisher;
        _logger = logger;
    }

    public async Task<TicketDto> Handle(UnlinkEntityCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Unlinking entity link {LinkId} from ticket {TicketId}", request.LinkId, request.TicketId);

        // Links are eagerly loaded because both the link search and the list of remaining entity
        // IDs below read this in-memory collection.
        var ticket = await _db.Tickets
            .Include(t => t.EntityLinks)
            .FirstOrDefaultAsync(t => t.Id == request.TicketId, ct)
            ?? throw new NotFoundException(nameof(Alnerio.Domain.POS.Aggregates.Ticket), request.TicketId);

        TicketOperations.EnsureNotClosedOrVoided(ticket);

        // The link must belong to this ticket: a valid link ID from another ticket still ends here
        // with ENTITY_LINK_NOT_FOUND rather than a NotFoundException.
        var link = ticket.EntityLinks.FirstOrDefault(el => el.Id == request.LinkId)
            ?? throw new DomainException("ENTITY_LINK_NOT_FOUND",
                $"Entity link {request.LinkId} is not on this ticket.");

        await TicketTimerGuards.EnsureStationNotRunningAsync(_db, ticket.Id, [link.EntityId], ct);

        // Requirements are only enforced once money has been taken. For example, with three links
        // and a partial payment, removing one passes the other two entity IDs along with the
        // caller's ConfirmMissingEntities flag.
        if (ticket.TotalPaid > 0)
        {
            var remainingEntityIds = ticket.EntityLinks
                .Where(el => el.Id != link.Id)
                .Select(el => el.EntityId)
                .ToList();

            await TicketEntityRequirements.EnsureAsync(_db, ticket, remainingEntityIds,
                request.ConfirmMissingEntities, ct);
        }

        // The release is prepared while the link is still on the ticket, and only then is the link
        // removed.
        var release = await TicketEntityRelease.PrepareReleaseAsync(_db, ticket, link, ct);
        ticket.RemoveEntityLink(link.Id);

        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Clears the ticket's queued domain events before rethrowing, so a failed save leaves
            // no events behind on the tracked ticket.
            ticket.ClearDomainEvents();
            throw;
        }

        _logger.LogInformation(
            "Entity {EntityId} ({EntityTypeName}) unlinked from ticket {TicketId}, released {Released}, still held {StillHeld}",
            link.EntityId, link.EntityTypeName, ticket.Id,
            release.ReleasedState is not null, release.StillHeldByAnotherTicket);

        // Publishing runs only after SaveChangesAsync succeeded, so no notification is sent for an
        // unlink that never committed.
        await TicketEntityRelease.PublishAfterCommitAsync(
            _publisher, _notifications, _logger, ticket, link, release,
            _tenant.UserId, ticket.DepartmentId, ct);

        return await TicketOperations.ReloadAndMapAsync(_db, ticket.Id, ct);
    }
}

public class UnlinkEntityCommandValidator : AbstractValidator<UnlinkEntityCommand>
{
    public UnlinkEntityCommandValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty, so a default ID never reaches the handler.
        RuleFor(x => x.TicketId).NotEmpty().WithMessage("Ticket ID is required.");
        RuleFor(x => x.LinkId).NotEmpty().WithMessage("Entity link ID is required.");
    }
}
