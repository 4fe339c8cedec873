/*
 * Moves an entity instance that belongs to the current tenant from one state to another and then
 * announces the change. Handle loads the instance and asks the aggregate to switch states. It
 * saves the change and then calls AnnounceAsync. AnnounceAsync looks up the entity type's English
 * name, publishes a state-changed event and sends a tenant-wide user notification. AnnounceAsync
 * is static and takes every dependency as a parameter, so it shares no instance state with the
 * handler.
 */
using Alnerio.Application.Automation.Events;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Entities.DTOs;
using Alnerio.Application.Notifications;
using Alnerio.Domain.Entities.Aggregates;
using Alnerio.Domain.Entities.Enums;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Entities.Commands;

/// <summary>
/// Handles changing the state of an entity instance.
/// </summary>
public class ChangeEntityStateCommandHandler : IRequestHandler<ChangeEntityStateCommand, EntityInstanceDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IPublisher _publisher;
    private readonly IUserNotificationService _notifications;
    private readonly ILogger<ChangeEntityStateCommandHandler> _logger;

    public ChangeEntityStateCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IPublisher publisher,
        IUserNotificationService notifications,
        ILogger<ChangeEntityStateCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _publisher = publisher;
        _notifications = notifications;
        _logger = logger;
    }

    public async Task<EntityInstanceDto> Handle(ChangeEntityStateCommand request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Changing state of entity {EntityInstanceId} from {FromState} to {ToState}",
            request.EntityInstanceId, request.FromState, request.ToState);

        // Matching on TenantId as well as Id means an instance owned by another tenant counts as
        // missing and produces NotFoundException rather than being changed.
        var entity = await _db.EntityInstances
            .FirstOrDefaultAsync(e => e.Id == request.EntityInstanceId && e.TenantId == _tenant.TenantId, ct);

        if (entity is null)
            throw new NotFoundException(nameof(EntityInstance), request.EntityInstanceId);

        // This is read before ChangeState because CurrentState holds the new value afterwards, and
        // the event needs the old one.
        var previousState = entity.CurrentState;
        entity.ChangeState(request.FromState, request.ToState);
        // The save comes before AnnounceAsync, so the event and notification go out only after the
        // change is persisted. If the save throws, nothing is announced.
        await _db.SaveChangesAsync(ct);

        // A null BranchId from the tenant service is passed on as Guid.Empty, so the event always
        // receives a non-nullable branch value.
        await AnnounceAsync(
            _db,
            _publisher,
            _notifications,
            _logger,
            entity,
            previousState,
            _tenant.BranchId ?? Guid.Empty,
            _tenant.UserId,
            ct);

        _logger.LogInformation("Entity {EntityInstanceId} state changed to {ToState}", request.EntityInstanceId, request.ToState);

        // The returned DTO always carries an empty dictionary rather than any stored attribute
        // values.
        return new EntityInstanceDto(
            entity.Id,
            entity.EntityTypeId,
            entity.Name,
            entity.CurrentState,
            entity.IsActive,
            new Dictionary<string, string>());
    }

    internal static async Task AnnounceAsync(
        ITenantDbContext db,
        IPublisher publisher,
        IUserNotificationService notifications,
        ILogger logger,
        EntityInstance entity,
        string previousState,
        Guid branchId,
        Guid userId,
        CancellationToken ct)
    {
        // This is a read-only lookup. If no type row matches, the name falls back to an empty
        // string instead of null.
        var entityTypeName = await db.EntityTypes
            .AsNoTracking()
            .Where(t => t.Id == entity.EntityTypeId)
            .Select(t => t.NameEn)
            .FirstOrDefaultAsync(ct) ?? string.Empty;

        await EntityStateChangedEvent.PublishAfterCommitAsync(
            publisher,
            logger,
            entity,
            entityTypeName,
            previousState,
            branchId,
            userId,
            ct);

        // Only the notification is wrapped. A failure there is logged as a warning and the call
        // still completes. An exception from the event publish above is not caught, so it reaches
        // the caller even though the state change is already saved.
        try
        {
            await notifications.SendEntityStateChangedAsync(
                entity.TenantId,
                new EntityStateChangedNotification(
                    entity.Id,
                    entity.EntityTypeId,
                    entity.CurrentState,
                    null,
                    null,
                    null),
                ct);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex,
                "Failed to broadcast EntityStateChanged for entity {EntityId}", entity.Id);
        }
    }
}
