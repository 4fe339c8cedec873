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

/// <summary>
/// Command to set (upsert) a tag on an existing ticket.
/// Returns the updated ticket DTO.
/// </summary>
public record SetTagCommand(Guid TicketId, string Name, string Value)
    : IRequest<TicketDto>, IRequirePermission, IAuditableCommand
{
    string? IRequirePermission.RequiredPermission => "pos:create_ticket";
}

/// <summary>
/// Validates a <see cref="SetTagCommand"/>.
/// </summary>
public class SetTagCommandValidator : AbstractValidator<SetTagCommand>
{
    public SetTagCommandValidator()
    {
        RuleFor(x => x.TicketId)
            .NotEmpty().WithMessage("Ticket ID is required.");

        RuleFor(x => x.Name)
            .NotEmpty().WithMessage("Tag name is required.")
            .MaximumLength(100).WithMessage("Tag name must not exceed 100 characters.");

        // An empty string passes here, since only null is rejected, so a tag can be set with an
        // empty value.
        RuleFor(x => x.Value)
            .NotNull().WithMessage("Tag value is required.")
            .MaximumLength(500).WithMessage("Tag value must not exceed 500 characters.");
    }
}

/// <summary>
/// Sets (upserts) a tag on an existing ticket.
/// If a tag with the same name already exists on the ticket, its value is updated.
/// Otherwise a new <see cref="TicketTag"/> entity is created.
/// </summary>
public class SetTagCommandHandler : IRequestHandler<SetTagCommand, TicketDto>
{
    private readonly ITenantDbContext _db;
    private readonly ILogger<SetTagCommandHandler> _logger;

    public SetTagCommandHandler(
        ITenantDbContext db,
        ILogger<SetTagCommandHandler> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<TicketDto> Handle(SetTagCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Setting tag {TagName} on ticket {TicketId}",
            request.Name, request.TicketId);

        // AsNoTracking — we only read the ticket's status, we don't mutate it.
        var ticket = await _db.Tickets
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == request.TicketId, ct)
            ?? throw new NotFoundException("Ticket", request.TicketId);

        // Immutability guard — lock check first, then tag upsert.
        TicketOperations.EnsureNotClosedOrVoided(ticket);

        // Normalize tag name before upsert.
        var name = TagName.Normalize(request.Name);

        // The lookup uses the normalized name, so names that normalize to the same value update
        // one tag instead of adding a second one.
        var existingTag = await _db.TicketTags
            .FirstOrDefaultAsync(
                t => t.TicketId == request.TicketId && t.Name == name,
                ct);

        if (existingTag is not null)
        {
            // The tag is tracked because this query has no AsNoTracking, so assigning the value is
            // enough for SaveChangesAsync to write it.
            existingTag.Value = request.Value;
        }
        else
        {
            // Tenant and ticket IDs come from the loaded ticket, not from the request, so the new
            // tag always belongs to the tenant that owns the ticket.
            var newTag = new TicketTag(
                ticket.TenantId,
                ticket.Id,
                name,
                request.Value);

            _db.TicketTags.Add(newTag);
        }

        await _db.SaveChangesAsync(ct);

        // The log shows the name as the caller sent it, which can differ from the normalized name
        // that is actually stored.
        _logger.LogInformation("Tag {TagName} set on ticket {TicketId}", request.Name, request.TicketId);

        // The ticket is read again after saving, so the returned DTO includes the tag as it now
        // exists.
        return await TicketOperations.ReloadAndMapAsync(_db, request.TicketId, ct);
    }
}
