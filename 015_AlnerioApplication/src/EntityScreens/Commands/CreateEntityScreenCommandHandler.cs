/*
 * Creates a screen for the current tenant. It confirms that the referenced entity type belongs to
 * that tenant, then builds the screen with its background normalized once. It adds one item per
 * requested entity instance, places the items on a grid and stamps a background version only when
 * an image is present. It saves everything and returns a DTO that carries the entity type's names
 * and the item count.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Entities.Aggregates;
using Alnerio.Domain.Entities.Entities;
using Alnerio.Application.EntityScreens.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.EntityScreens.Commands;

public class CreateEntityScreenCommandHandler(
    ICurrentTenantService tenant, ITenantDbContext db, ILogger<CreateEntityScreenCommandHandler> logger)
    : IRequestHandler<CreateEntityScreenCommand, EntityScreenDto>
{
    public async Task<EntityScreenDto> Handle(CreateEntityScreenCommand request, CancellationToken ct)
    {
        logger.LogInformation("Creating entity screen {Name} for tenant {TenantId}",
            request.Name, tenant.TenantId);

        // The type is read only for the names put into the DTO, so it is loaded without tracking.
        // The tenant filter makes an id from another tenant look the same as a missing one.
        var et = await db.EntityTypes.AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == request.EntityTypeId && e.TenantId == tenant.TenantId, ct);
        // This check runs before anything is added to the context, so a bad type id leaves nothing
        // to save.
        if (et == null)
            throw new DomainException("ENTITY_TYPE_NOT_FOUND", "Entity type not found.");

        // Normalize once on save.
        var backgroundImageData = string.IsNullOrEmpty(request.BackgroundImageData)
            ? null
            : EntityScreenBackground.Normalize(request.BackgroundImageData);

        var entity = new EntityScreen
        {
            Id = Guid.NewGuid(),
            TenantId = tenant.TenantId,
            Name = request.Name,
            EntityTypeId = request.EntityTypeId,
            ScreenType = request.ScreenType,
            BackgroundImageData = backgroundImageData,
            CanvasWidth = request.CanvasWidth,
            CanvasHeight = request.CanvasHeight,
            SortOrder = request.SortOrder,
            IconName = request.IconName,
            CreatedAt = DateTime.UtcNow
        };

        // SortOrder takes the list index, so items keep request order (0, 1, 2…). A duplicated
        // instance id becomes two separate items, and an empty list yields a screen with zero
        // items.
        for (var i = 0; i < request.EntityInstanceIds.Count; i++)
        {
            entity.Items.Add(new EntityScreenItem
            {
                Id = Guid.NewGuid(),
                TenantId = tenant.TenantId,
                ScreenId = entity.Id,
                EntityInstanceId = request.EntityInstanceIds[i],
                SortOrder = i
            });
        }

        // Give each item its own grid cell.
        EntityScreenLayout.PlaceInGrid(entity.Items);

        // This has to follow the construction above because the version is derived from CreatedAt.
        if (!string.IsNullOrEmpty(entity.BackgroundImageData))
            entity.BackgroundImageVersion = EntityScreenBackground.VersionOf(entity.CreatedAt, null);

        db.EntityScreens.Add(entity);
        // Items reach the database through the screen's Items collection, so this single call
        // writes the screen and all its items.
        await db.SaveChangesAsync(ct);

        logger.LogInformation("Entity screen {ScreenId} created", entity.Id);
        // The DTO carries only a flag for whether image data exists, not the data itself.
        return new EntityScreenDto(
            entity.Id, entity.Name, entity.EntityTypeId,
            et.NameAr, et.NameEn,
            entity.ScreenType,
            entity.BackgroundImageData != null, entity.BackgroundVersion,
            entity.CanvasWidth, entity.CanvasHeight,
            entity.SortOrder, entity.IconName, entity.Items.Count);
    }
}
