/*
 * Moves one of the current tenant's entity instances back to its type's default state, the state
 * the till treats as ready. It loads the tracked instance and its type, rejects a stale caller
 * view of the state, and returns without a write when there is nothing to change. It also refuses
 * while the entity is held. Otherwise it applies the state, saves, logs, and only then announces
 * the change through the shared announcer of ChangeEntityStateCommandHandler.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Entities.DTOs;
using Alnerio.Application.Notifications;
using Alnerio.Domain.Common;
using Alnerio.Domain.Entities.Aggregates;
using Alnerio.Application.POS.Services;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
namespace Alnerio.Application.Entities.Commands;
public class MarkEntityReadyCommandHandler : IRequestHandler<MarkEntityReadyCommand, EntityInstanceDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IPublisher _publisher;
    private readonly IUserNotificationService _notifications;
    private readonly ILogger<MarkEntityReadyCommandHandler> _logger;
    public MarkEntityReadyCommandHandler(
        ICurrentTenantService tenant, ITenantDbContext db, IPublisher publisher,
        IUserNotificationService notifications, ILogger<MarkEntityReadyCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _publisher = publisher;
        _notifications = notifications;
        _logger = logger;
    }

    public async Task<EntityInstanceDto> Handle(MarkEntityReadyCommand request, CancellationToken ct)
    {
        // Both lookups filter on the current tenant, so an id from another tenant fails as not
        // found. The instance stays tracked so the later SetState is saved, while the type is only
        // read and is loaded untracked.
        var entity = await _db.EntityInstances
            .FirstOrDefaultAsync(e => e.Id == request.EntityInstanceId && e.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(EntityInstance), request.EntityInstanceId);
        var entityType = await _db.EntityTypes.AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == entity.EntityTypeId && t.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(EntityType), entity.EntityTypeId);

        // FromState works as a concurrency guard: if the caller saw "dirty" but the entity is now
        // "occupied", the request fails instead of overwriting a newer state.
        if (entity.CurrentState != request.FromState)
            throw new DomainException("STATE_MISMATCH",
                $"Entity is in state '{entity.CurrentState}', not '{request.FromState}'.");
        var previousState = entity.CurrentState;
        // A type with a blank DefaultState has no ready state to move to, so it also returns the
        // entity unchanged.
        if (string.IsNullOrWhiteSpace(entityType.DefaultState) || previousState == entityType.DefaultState)
            return Map(entity);     // idempotent — already ready, no write, no announcement

        // Refuse while an open ticket or a running session still holds the entity.
        if (await TicketEntityRelease.IsHeldElsewhereAsync(_db, entity.Id, Guid.Empty, ct))
            throw new DomainException("ENTITY_HELD_BY_TICKET",
                $"'{entity.Name}' is held by an open ticket or a running session.")
            { Details = new { entity = entity.Name } };

        // Saving comes before the announcement, so anything that reacts to it sees the stored
        // state.
        entity.SetState(entityType.DefaultState, entityType);
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Entity {EntityInstanceId} marked ready ({From} -> {To}) from the till",
            entity.Id, previousState, entity.CurrentState);
        // When the tenant context has no branch, Guid.Empty is passed in its place.
        await ChangeEntityStateCommandHandler.AnnounceAsync(_db, _publisher, _notifications, _logger,
            entity, previousState, _tenant.BranchId ?? Guid.Empty, _tenant.UserId, ct);
        return Map(entity);
    }

    /// <summary>
    /// The DTO is built with an empty dictionary, so callers get no attribute values from this
    /// command.
    /// </summary>
    private static EntityInstanceDto Map(EntityInstance entity) => new(
        entity.Id, entity.EntityTypeId, entity.Name, entity.CurrentState, entity.IsActive, new Dictionary<string, string>());
}
