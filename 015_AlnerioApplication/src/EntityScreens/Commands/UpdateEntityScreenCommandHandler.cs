/*
 * Applies an edit to one entity screen of the current tenant: it loads the screen with its items,
 * overwrites the editable fields, lays out the items when a custom layout needs it, saves, then
 * reads the entity type's names to build the returned DTO.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.EntityScreens.DTOs;
using Alnerio.Domain.Entities.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.EntityScreens.Commands;

public class UpdateEntityScreenCommandHandler : IRequestHandler<UpdateEntityScreenCommand, EntityScreenDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<UpdateEntityScreenCommandHandler> _logger;

    public UpdateEntityScreenCommandHandler(
        ICurrentTenantService tenant, ITenantDbContext db, ILogger<UpdateEntityScreenCommandHandler> logger)
    { _tenant = tenant; _db = db; _logger = logger; }

    public async Task<EntityScreenDto> Handle(UpdateEntityScreenCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Updating entity screen {ScreenId} for tenant {TenantId}", request.ScreenId, _tenant.TenantId);

        // Matching on tenant as well as id makes another tenant's screen look the same as a
        // missing one; Items are loaded because the layout step and the returned item count depend
        // on them.
        var screen = await _db.EntityScreens.Include(s => s.Items)
            .FirstOrDefaultAsync(s => s.Id == request.ScreenId && s.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(EntityScreen), request.ScreenId);

        screen.Name         = request.Name;
        screen.SortOrder    = request.SortOrder;
        screen.IconName     = request.IconName;
        screen.ScreenType   = request.ScreenType;
        screen.CanvasWidth  = request.CanvasWidth;
        screen.CanvasHeight = request.CanvasHeight;
        screen.MarkEdited(DateTime.UtcNow);

        // Placement runs before the save so the new positions are written by the same
        // SaveChangesAsync; on a Grid screen the items are left as they are.
        if (screen.ScreenType == EntityScreenTypes.CustomLayout &&
            EntityScreenLayout.IsUnplaced(screen.Items))
        {
            EntityScreenLayout.PlaceInGrid(screen.Items);
        }

        await _db.SaveChangesAsync(ct);

        // FirstAsync throws if this tenant's entity type is not found, and by then the screen
        // changes are already saved.
        var et = await _db.EntityTypes.AsNoTracking().FirstAsync(et => et.Id == screen.EntityTypeId && et.TenantId == _tenant.TenantId, ct);

        _logger.LogInformation("Entity screen {ScreenId} updated", screen.Id);

        // The DTO carries only a flag for whether background image data exists, not the image data
        // itself.
        return new EntityScreenDto(
            screen.Id, screen.Name, screen.EntityTypeId, et.NameAr, et.NameEn,
            screen.ScreenType,
            !string.IsNullOrEmpty(screen.BackgroundImageData),
            screen.BackgroundVersion,
            screen.CanvasWidth, screen.CanvasHeight,
            screen.SortOrder, screen.IconName, screen.Items.Count);
    }
}
