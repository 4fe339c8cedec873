/*
 * Removes one named tag from a ticket and returns the ticket's refreshed DTO. The handler first
 * loads the ticket untracked only to confirm it exists and is not closed or voided. It then
 * normalizes the requested name, finds the matching tag on that ticket, deletes it and saves.
 * Finally it reloads the ticket through a shared helper. The validator rejects an empty ticket ID
 * and a missing or overlong name.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;

using Alnerio.Domain.POS.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;



public record RemoveTagCommand(
    Guid TicketId,
    string Name
) : IRequest<TicketDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "pos:create_ticket";
}


public class RemoveTagCommandHandler : IRequestHandler<RemoveTagCommand, TicketDto>
{
    private ITenantDbContext db = null!;
    private ILogger<RemoveTagCommandHandler> logger = null!;

    public RemoveTagCommandHandler(ITenantDbContext db, ILogger<RemoveTagCommandHandler> logger)
    { this.db = db; this.logger = logger; }

    public async Task<TicketDto> Handle(RemoveTagCommand request, CancellationToken ct)
    {
        this.logger.LogInformation(
            "Removing tag {TagName} from ticket {TicketId}",
            request.Name, request.TicketId);

        // Lock check: removing a tag must not run against a finalized ticket.
        TicketOperations.EnsureNotClosedOrVoided(
            await this.db.Tickets.AsNoTracking()
                .FirstOrDefaultAsync(t => t.Id == request.TicketId, ct)
            ?? throw new NotFoundException("Ticket", request.TicketId));

        // Normalize before lookup so the comparison matches the normalized form of the name.
        string name = TagName.Normalize(request.Name);

        // The match uses the normalized name, but a miss reports the raw request.Name, so the
        // error shows what the caller sent.
        TicketTag tag = await this.db.TicketTags
            .FirstOrDefaultAsync(t => t.TicketId == request.TicketId && t.Name == name, ct)
            ?? throw new NotFoundException("TicketTag", request.Name);

        this.db.TicketTags.Remove(tag);
        // Saving before the reload lets the returned DTO no longer list the removed tag.
        await this.db.SaveChangesAsync(ct);

        this.logger.LogInformation(
            "Tag {TagName} removed from ticket {TicketId}",
            request.Name, request.TicketId);

        return await TicketOperations.ReloadAndMapAsync(this.db, request.TicketId, ct);
    }
}


public class RemoveTagCommandValidator : AbstractValidator<RemoveTagCommand>
{
    public RemoveTagCommandValidator()
    {
        // For a Guid, NotEmpty rejects Guid.Empty.
        this.RuleFor(x => x.TicketId).NotEmpty().WithMessage("Ticket ID is required.");
        // The 100-character limit applies to the raw name, before TagName.Normalize runs in the
        // handler.
        this.RuleFor(x => x.Name)
            .NotEmpty().WithMessage("Tag name is required.")
            .MaximumLength(100).WithMessage("Tag name must not exceed 100 characters.");
    }
}
