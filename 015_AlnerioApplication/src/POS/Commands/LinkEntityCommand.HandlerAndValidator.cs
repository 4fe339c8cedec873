/*
 * Validates and handles a command that attaches an entity instance to a ticket, keeping one link
 * per entity type on the ticket. The handler loads the ticket and refuses closed or voided ones,
 * resolves the instance within the ticket's tenant, and requires it to be active. It then either
 * repoints the existing link for that type or adds a new one. A replaced entity's release is
 * prepared before the link is overwritten but published only after the single save commits. A
 * rule-engine event follows, and the ticket is reloaded and returned as a DTO.
 */
using System.Text.Json.Serialization;
using FluentValidation;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Application.Automation.Events;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Notifications;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

public partial record LinkEntityCommand;

/// <summary>
/// Rejects empty ids and names before the handler runs, and caps both name fields at 200
/// characters.
/// </summary>
public class LinkEntityCommandValidator : AbstractValidator<LinkEntityCommand>
{
    public LinkEntityCommandValidator()
    {
        RuleFor(x => x.TicketId).NotEmpty().WithMessage("Ticket ID is required.");
        RuleFor(x => x.EntityId).NotEmpty().WithMessage("Entity ID is required.");
        RuleFor(x => x.EntityTypeName).NotEmpty().WithMessage("Entity type is required.").MaximumLength(200).WithMessage("Entity type must not exceed 200 characters.");
        RuleFor(x => x.EntityName).NotEmpty().WithMessage("Entity name is required.").MaximumLength(200).WithMessage("Entity name must not exceed 200 characters.");
    }
}

public class LinkEntityCommandHandler : IRequestHandler<LinkEntityCommand, TicketDto>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly IPublisher _publisher;
    private readonly IUserNotificationService _notifications;
    private readonly ILogger<LinkEntityCommandHandler> _logger;

    public LinkEntityCommandHandler(
        ITenantDbContext db,
        ICurrentTenantService tenant,
        IPublisher publisher,
        IUserNotificationService notifications,
        ILogger<LinkEntityCommandHandler> logger)
    {
        _db = db;
        _tenant = tenant;
        _publisher = publisher;
        _notifications = notifications;
        _logger = logger;
    }

    public async Task<TicketDto> Handle(LinkEntityCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Linking entity {EntityId} ({EntityTypeName}) to ticket {TicketId}", request.EntityId, request.EntityTypeName, request.TicketId);

        // The loaded ticket's TenantId then scopes the instance lookup, so an instance from
        // another tenant is reported as not found.
        var ticket = await _db.Tickets.FirstOrDefaultAsync(t => t.Id == request.TicketId, ct)
            ?? throw new NotFoundException("Ticket", request.TicketId);
        TicketOperations.EnsureNotClosedOrVoided(ticket);

        // Only the type id and active flag are read, untracked, since the instance itself is never
        // modified here.
        var resolved = await _db.EntityInstances.AsNoTracking()
            .Where(i => i.Id == request.EntityId && i.TenantId == ticket.TenantId)
            .Select(i => new { i.EntityTypeId, i.IsActive })
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("EntityInstance", request.EntityId);
        var entityTypeId = resolved.EntityTypeId;
        if (!resolved.IsActive)
            throw new DomainException("ENTITY_INACTIVE", "This entity is switched off. Switch it back on to link it.");

        // A ticket holds at most one active link per entity type. Replace the link the ticket already
        // has for this type rather than letting another one pile up. The replaced entity is released
        // as if it were removed.
        var existingLink = await TicketEntityLinkLookup.FindOfTypeAsync(_db, request.TicketId, entityTypeId, ct);
        TicketEntityLink? replacedLink = null;
        TicketEntityReleaseResult replacedRelease = TicketEntityReleaseResult.None;
        // Re-linking the entity already held skips the release and only refreshes the stored name
        // and type id.
        if (existingLink is not null && existingLink.EntityId != request.EntityId)
        {
            // This runs before the link's fields are overwritten below, so the release is prepared
            // against the old entity.
            replacedRelease = await TicketEntityRelease.PrepareReleaseAsync(_db, ticket, existingLink, ct);
            // Snapshot of the outgoing link's values, taken because existingLink is mutated in
            // place next; the copy feeds the post-commit publish.
            replacedLink = new TicketEntityLink(ticket.TenantId, ticket.Id, existingLink.EntityId, existingLink.EntityTypeName, existingLink.EntityName, entityTypeId);
        }

        Guid linkId;
        // Reusing the row keeps its Id, so an entry link that already points at it stays valid.
        if (existingLink is not null)
        {
            existingLink.EntityId = request.EntityId;
            existingLink.EntityName = request.EntityName;
            existingLink.EntityTypeId = entityTypeId;
            linkId = existingLink.Id;
        }
        else
        {
            var link = new TicketEntityLink(ticket.TenantId, ticket.Id, request.EntityId, request.EntityTypeName, request.EntityName, entityTypeId);
            _db.TicketEntityLinks.Add(link);
            linkId = link.Id;
        }

        // A later link only becomes the entry link when none has been chosen yet.
        if (request.IsEntryLink && ticket.EntryEntityLinkId is null)
            ticket.MarkEntryEntityLink(linkId);

        // One save commits the link change, the prepared release and any entry marking together.
        await _db.SaveChangesAsync(ct);

        // Published only after the save succeeds, so listeners never hear of a release that was
        // rolled back.
        if (replacedLink is not null)
            await TicketEntityRelease.PublishAfterCommitAsync(_publisher, _notifications, _logger, ticket,
                replacedLink, replacedRelease, _tenant.UserId, ticket.DepartmentId, ct);

        _logger.LogInformation("Entity {EntityId} ({EntityTypeName}) linked to ticket {TicketId}", request.EntityId, request.EntityTypeName, request.TicketId);

        // Fire rule engine event; a failure is logged and does not fail the command
        try
        {
            await _publisher.Publish(new TicketEntityLinkedEvent(
                request.TicketId, ticket.TenantId, ticket.BranchId, _tenant.UserId, request.EntityId, request.EntityTypeName, request.EntityName, ticket.DepartmentId, ticket.TicketTypeId), ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Rule engine event failed for TicketEntityLinked, ticket {TicketId}", request.TicketId);
        }

        // Reloads rather than mapping the tracked ticket, so the returned DTO reflects the
        // committed state.
        return await TicketOperations.ReloadAndMapAsync(_db, request.TicketId, ct);
    }
}
