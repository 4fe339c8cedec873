/*
 * Moves a POS ticket into another department the current user may use, switching it to that
 * department's ticket type and applying that type's customer, address, schedule and
 * required-entity rules. The handler loads the target's active ticket-type policy and the tracked
 * ticket, then stops with coded DomainExceptions until the desk confirms any running timed session
 * and the release of the seated entity. It changes the ticket in memory, checks the destination's
 * required fields, seeds status rows when the type changes, and saves against the client's
 * expected row version. Only after a successful save does it log, write the audit entry, publish
 * release notifications and return a reloaded DTO.
 */
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Notifications;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Application.Settings.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.POS.Services;
using Alnerio.Domain.Settings.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Commands;

/// <summary>
/// Holds only injected services, so no state is carried from one request to the next.
/// </summary>
public class MoveTicketToDepartmentCommandHandler
    : IRequestHandler<MoveTicketToDepartmentCommand, TicketDto>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly IAuditLogger _auditLogger;
    private readonly IUserNotificationService _notifications;
    private readonly IPublisher _publisher;
    private readonly TicketStatusInitializer _statusInitializer;
    private readonly ITicketStatusCollisionDetector _statusCollision;
    private readonly ILogger<MoveTicketToDepartmentCommandHandler> _logger;

    public MoveTicketToDepartmentCommandHandler(
        ITenantDbContext db,
        ICurrentTenantService tenant,
        IAuditLogger auditLogger,
        IUserNotificationService notifications,
        IPublisher publisher,
        TicketStatusInitializer statusInitializer,
        ITicketStatusCollisionDetector statusCollision,
        ILogger<MoveTicketToDepartmentCommandHandler> logger)
    {
        _db = db;
        _tenant = tenant;
        _auditLogger = auditLogger;
        _notifications = notifications;
        _publisher = publisher;
        _statusInitializer = statusInitializer;
        _statusCollision = statusCollision;
        _logger = logger;
    }

    public async Task<TicketDto> Handle(MoveTicketToDepartmentCommand request, CancellationToken ct)
    {
        // The returned department supplies the ticket type id and display name used by every later
        // step.
        var target = await UserDepartmentAccess.EnsureMayUseAsync(_db, _tenant.TenantId, _tenant.UserId,
            request.TargetDepartmentId, ct);
        // Filtering by tenant and IsActive means an inactive or foreign type yields
        // TICKET_TYPE_NOT_FOUND naming the department; RequiresScheduled is true only for
        // ScheduledAtMode.Required.
        var policy = await _db.TicketTypes
            .AsNoTracking()
            .Where(tt => tt.Id == target.TicketTypeId
                         && tt.TenantId == _tenant.TenantId
                         && tt.IsActive)
            .Select(tt => new TicketTypePolicy(
                tt.Code,
                tt.RequiresCustomer,
                tt.RequiresAddress,
                tt.ScheduledAtMode == Domain.POS.Enums.ScheduledAtMode.Required))
            .FirstOrDefaultAsync(ct)
            ?? throw new DomainException("TICKET_TYPE_NOT_FOUND",
                $"The '{target.NameEn}' department points at a ticket type that is missing or inactive.");
        // These ids are handed to MoveToDepartment so the aggregate knows which entities the
        // destination type demands.
        var requiredEntityIds = await TicketTypeRequiredEntities.LoadIdsAsync(
            _db, target.TicketTypeId, ct);
        // Loaded tracked with its EntityLinks, so the entry-link lookup and RemoveEntityLink work
        // on the loaded links and the changes are saved.
        var ticket = await _db.Tickets
            .Include(t => t.EntityLinks)
            .FirstOrDefaultAsync(t => t.Id == request.TicketId, ct)
            ?? throw new NotFoundException(nameof(Domain.POS.Aggregates.Ticket), request.TicketId);

        // The old department and type are captured before MoveToDepartment overwrites them;
        // logging, the audit entry and the type-change check all need them.
        var oldDepartmentId = ticket.DepartmentId;
        var oldTicketTypeId = ticket.TicketTypeId;
        // Falls back to an empty string when the old type row cannot be found.
        var oldTypeCode = await _db.TicketTypes.AsNoTracking()
            .Where(tt => tt.Id == ticket.TicketTypeId)
            .Select(tt => tt.Code)
            .FirstOrDefaultAsync(ct) ?? string.Empty;

        // Resolve the requested customer, if any. The address itself is
        // applied after the release step.
        var linkedCustomer = request.CustomerId is { } customerId
            ? await TicketCustomerLink.ResolveAsync(_db, customerId, ct)
            : null;

        // Releasing the linked entity is core behaviour, not a configurable
        // action: the desk must confirm it, same as the running-session rule.
        var entryLink = ticket.EntryEntityLinkId is { } entryLinkId
            ? ticket.EntityLinks.FirstOrDefault(el => el.Id == entryLinkId)
            : null;
        // Entity ids of this ticket's timers whose State is the literal "Running".
        var activeSessionEntityIds = await _db.TicketTimers.AsNoTracking()
            .Where(t => t.TicketId == ticket.Id
                        && t.State == "Running")
            .Select(t => t.EntityId)
            .ToListAsync(ct);
        // Example: two running timers and RunningSessionConfirmed false throw with runningSessions
        // = 2; the client repeats the request with the flag set.
        if (activeSessionEntityIds.Count > 0 && !request.RunningSessionConfirmed)
        {
            throw new DomainException(
                "DEPARTMENT_MOVE_REQUIRES_SESSION_CONFIRMATION",
                "A timed session is running on this ticket. Confirm the move; the session keeps running on its station.")
            {
                Details = new { runningSessions = activeSessionEntityIds.Count }
            };
        }
        // A session's entity stays linked and its timer keeps running, so release confirmation is
        // no longer asked for it.
        if (entryLink is not null && activeSessionEntityIds.Contains(entryLink.EntityId))
        {
            // The link being released is also the seat of a running session,
            // which was already confirmed above; it is not released.
            entryLink = null;
        }
        // Release confirmation is needed only when an entry link survives the running-session
        // exclusion above.
        if (entryLink is not null && !request.ReleaseEntityConfirmed)
        {
            throw new DomainException(
                "DEPARTMENT_MOVE_REQUIRES_RELEASE_CONFIRMATION",
                $"This ticket is seated at '{entryLink.EntityName}'. Confirm releasing it before moving department.")
            {
                Details = new { entityName = entryLink.EntityName }
            };
        }
        // With no link to release the result is None; its two values are copied out for the audit,
        // and the whole result goes to PublishAfterCommitAsync.
        var release = entryLink is null
            ? TicketEntityReleaseResult.None
            : await TicketEntityRelease.PrepareReleaseAsync(_db, ticket, entryLink, ct);
        var stillHeldByAnotherTicket = release.StillHeldByAnotherTicket;
        var releasedState = release.ReleasedState;

        // The domain method receives the old type code and the destination's required entity ids
        // along with the new type's policy flags.
        ticket.MoveToDepartment(
            target.Id,
            target.TicketTypeId,
            policy.Code,
            policy.RequiresCustomer,
            policy.RequiresAddress,
            policy.RequiresScheduled,
            _tenant.UserId,
            oldTypeCode,
            requiredEntityIds);
        // The desk may also (re)schedule while changing department.
        if (request.ScheduledAt is { } scheduledAt)
        {
            // When ScheduledAt is absent the existing schedule is left as it is.
            ticket.SetScheduledAt(request.ScheduledAt);
        }

        // Customer/address handling:
        //   - a resolved customer is applied together with the requested address;
        //   - otherwise an explicit request.DeliveryAddress simply overrides it;
        //   - otherwise, when the new type demands an address and the ticket has
        //     none, carry the existing customer's saved address across.
        if (linkedCustomer is not null)
        {
            // A resolved customer and the requested address are applied together; a customer id
            // with no matching customer leaves linkedCustomer null and falls through to the
            // branches below.
            TicketCustomerLink.Apply(ticket, linkedCustomer, request.DeliveryAddress);
        }
        else if (!string.IsNullOrWhiteSpace(request.DeliveryAddress))
        {
            // The explicit address is trimmed before it is stored.
            ticket.SetDeliveryAddress(request.DeliveryAddress.Trim());
        }
        else if (policy.RequiresAddress
                 && string.IsNullOrWhiteSpace(ticket.Details.DeliveryAddress)
                 && ticket.CustomerId is { } existingCustomerId
                 && await TicketCustomerLink.ResolveAsync(_db, existingCustomerId, ct) is
                     { Address: { } savedAddress }
                 && !string.IsNullOrWhiteSpace(savedAddress))
        {
            // Example: the new type requires an address, the ticket's address is blank and its
            // existing customer has a saved address; that address is copied so the requirement
            // check below passes.
            ticket.SetDeliveryAddress(savedAddress);
        }
        if (entryLink is not null)
        {
            // The released link is removed before the checks, so they see the links the ticket
            // will keep.
            ticket.RemoveEntityLink(entryLink.Id);
        }

        // The fields the destination type requires must be on the ticket
        // before it saves.
        var missingRequirements =
            Domain.POS.Services.TicketTypeRequirementChecker.Check(ticket);
        // Runs after the customer, address and schedule steps, so values supplied in this request
        // count toward the destination's requirements.
        if (missingRequirements.Count > 0)
        {
            // Thrown before SaveChangesAsync, so nothing from this move is persisted.
            throw new TicketRequiresFieldsException(missingRequirements);
        }

        // Only the entity ids of the links still on the ticket are checked against the destination
        // type.
        await TicketEntityRequirements.EnsureAsync(_db, ticket,
            ticket.EntityLinks.Select(l => l.EntityId).ToList(), ct);

        // The destination type may define different status rows.
        if (oldTicketTypeId != target.TicketTypeId)
        {
            // ticketIsNew false marks these as status rows added to an existing ticket; when the
            // type id is unchanged the current rows are kept.
            await _statusInitializer.AddInitialValuesAsync(
                ticket.TenantId,
                ticket.Id,
                target.TicketTypeId,
                _tenant.UserId,
                ticketIsNew: false,
                ct);
        }

        // Setting the original RowVersion to the client's value makes the update fail with
        // DbUpdateConcurrencyException if the ticket changed since the client read it.
        _db.Entry(ticket).Property(t => t.RowVersion).OriginalValue = request.ExpectedRowVersion;

        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Domain events raised by the move are dropped so a failed save does not leave them on
            // the tracked aggregate.
            ticket.ClearDomainEvents();
            throw;
        }
        catch (DbUpdateException dbUpdateException) when (_statusCollision.IsDuplicateValue(dbUpdateException))
        {
            ticket.ClearDomainEvents();
            // A duplicate status value reported by the collision detector is rethrown as a
            // concurrency exception, so callers handle both cases in the same way.
            throw new DbUpdateConcurrencyException(dbUpdateException.Message, dbUpdateException);
        }

        // Released is logged as true whenever the release produced a released state.
        _logger.LogInformation(
            "Ticket {TicketId} moved from department {OldDepartmentId} to {NewDepartmentId} (type {OldTypeId} → {NewTypeId}), entity link {EntryLinkId} removed, released {Released}",
            ticket.Id, oldDepartmentId, target.Id, oldTicketTypeId, target.TicketTypeId,
            entryLink?.Id, releasedState is not null);

        // Audit the department change explicitly: who moved which ticket
        // where, and whether the kept location was released.
        await WriteAuditAsync(
            request,
            ticket,
            oldDepartmentId,
            oldTicketTypeId,
            oldTypeCode,
            policy.Code,
            entryLink,
            stillHeldByAnotherTicket,
            releasedState,
            ct);

        // Notifications go out only after the commit, so a failed save never announces a release.
        if (entryLink is not null)
        {
            await TicketEntityRelease.PublishAfterCommitAsync(
                _publisher, _notifications, _logger,
                ticket, entryLink, release, _tenant.UserId, oldDepartmentId, ct);
        }

        // The result is reloaded from the database rather than mapped from the in-memory
        // aggregate.
        return await TicketOperations.ReloadAndMapAsync(_db, ticket.Id, ct);
    }

    /// <summary>
    /// Audit entry for a department change. The old and new ticket types are
    /// carried both as codes (readable) and ids (unambiguous).
    /// </summary>
    private async Task WriteAuditAsync(
        MoveTicketToDepartmentCommand request,
        Domain.POS.Aggregates.Ticket ticket,
        Guid? oldDepartmentId,
        Guid oldTicketTypeId,
        string oldTypeCode,
        string newTypeCode,
        TicketEntityLink? entryLink,
        bool stillHeldByAnotherTicket,
        string? releasedState,
        CancellationToken ct)
    {
        // Ids are written in "D" GUID format; a ticket with no department gives null for from or
        // to, and entityReleased is null when no link was released.
        await _auditLogger.LogAsync(new AuditEntry(
            TenantId: ticket.TenantId,
            UserId: _tenant.UserId,
            Action: "DEPARTMENT_CHANGE",
            Payload: System.Text.Json.JsonSerializer.Serialize(new
            {
                entityType = nameof(Domain.POS.Aggregates.Ticket),
                entityId = ticket.Id,
                from = oldDepartmentId?.ToString("D"),
                to = ticket.DepartmentId?.ToString("D"),
                ticketType = new { from = oldTypeCode, to = newTypeCode },
                ticketTypeId = new
                {
                    from = oldTicketTypeId.ToString("D"),
                    to = ticket.TicketTypeId.ToString("D")
                },
                entityReleased = entryLink is null
                    ? null
                    : new
                    {
                        linkId = entryLink.Id.ToString("D"),
                        entityId = entryLink.EntityId.ToString("D"),
                        entityType = entryLink.EntityTypeName,
                        entityName = entryLink.EntityName
                    },
                stillHeldByAnotherTicket,
                releasedState
            }),
            Timestamp: DateTime.UtcNow), ct);
    }
}
