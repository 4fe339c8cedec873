/*
 * Loads the current tenant's screen with its items, deletes every existing item, adds one new item
 * per request entry, marks the screen edited and saves it all in one SaveChangesAsync call.
 * Filtering on tenant as well as id means a screen id from another tenant throws NotFoundException
 * instead of being changed. Removals and additions are only tracked until the save, so a failure
 * before it leaves the stored items as they were.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Entities.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.EntityScreens.Commands;

/// <summary>
/// Handler for UpdateScreenItemsCommand
/// Replaces all screen items with the provided list
/// </summary>
public class UpdateScreenItemsCommandHandler : IRequestHandler<UpdateScreenItemsCommand>
{
    private ICurrentTenantService _tenant;
    private ITenantDbContext _db;
    private ILogger<UpdateScreenItemsCommandHandler> _logger;

    public UpdateScreenItemsCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<UpdateScreenItemsCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task Handle(
        UpdateScreenItemsCommand request,
        CancellationToken ct)
    {
        _logger.LogInformation(
            "Updating screen items for screen {ScreenId}, tenant {TenantId}",
            request.ScreenId, _tenant.TenantId);

        // Include works on DbSet ✅
        var screen = await _db.EntityScreens
            .Include(s => s.Items)
            .FirstOrDefaultAsync(
                s => s.Id == request.ScreenId
                  && s.TenantId == _tenant.TenantId,
                ct)
            ?? throw new NotFoundException(
                nameof(EntityScreen), request.ScreenId);

        // Remove all existing items
        _db.EntityScreenItems.RemoveRange(screen.Items);

        // Add new items from designer
        foreach (var item in request.Items)
        {
            // Each item gets a fresh Id, so rows are never matched to earlier ones; tenant and
            // screen come from the loaded screen and current tenant, not from the request.
            var screenItem = new EntityScreenItem
            {
                Id = Guid.NewGuid(),
                TenantId = _tenant.TenantId,
                ScreenId = screen.Id,
                EntityInstanceId = item.EntityInstanceId,
                SortOrder = item.SortOrder,
                X = item.X,
                Y = item.Y,
                Width = item.Width,
                Height = item.Height,
                BorderRadius = item.BorderRadius,
                DisplayText = item.DisplayText
            };
            _db.EntityScreenItems.Add(screenItem);
        }

        // Called before saving so the edit stamp is written by the same save as the item changes.
        screen.MarkEdited(DateTime.UtcNow);
        // The validator rejects only a null Items list, so an empty list reaches this save and
        // leaves the screen with no items.
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation(
            "Screen items updated for screen {ScreenId}",
            request.ScreenId);
    }
}
