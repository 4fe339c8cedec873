/*
 * Returns the current tenant's entity screens as DTOs, ordered by sort order. One no-tracking
 * query projects each screen into a light shape that flags whether a background exists and counts
 * its items, without loading the image data itself. A second query loads the entity types for the
 * distinct type ids found. The two results are then joined in memory to add the Arabic and English
 * type names.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.EntityScreens.DTOs;
using Alnerio.Domain.Entities.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.EntityScreens.Queries;

/// <summary>
/// Lists entity screens for the current tenant, ordered by sort order.
/// </summary>
public record ListEntityScreensQuery : IRequest<List<EntityScreenDto>>;

public class ListEntityScreensQueryHandler : IRequestHandler<ListEntityScreensQuery, List<EntityScreenDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<ListEntityScreensQueryHandler> _logger;

    public ListEntityScreensQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<ListEntityScreensQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<List<EntityScreenDto>> Handle(ListEntityScreensQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Listing entity screens for tenant {TenantId}", _tenant.TenantId);

        // Background presence and item count are computed inside the query, so image data never
        // leaves the database; an empty string counts as no background.
        var screens = await _db.EntityScreens.AsNoTracking()
            .Where(s => s.TenantId == _tenant.TenantId)
            .OrderBy(s => s.SortOrder)
            .Select(s => new
            {
                s.Id,
                s.Name,
                s.EntityTypeId,
                s.ScreenType,
                HasBackground = s.BackgroundImageData != null && s.BackgroundImageData != "",
                s.CreatedAt,
                s.ModifiedAt,
                s.BackgroundImageVersion,
                s.CanvasWidth,
                s.CanvasHeight,
                s.SortOrder,
                s.IconName,
                ItemCount = s.Items!.Count
            })
            .ToListAsync(ct);

        // Prefetch EntityType display names
        var entityTypeIds = screens.Select(s => s.EntityTypeId).Distinct().ToList();
        // One batched lookup covers every referenced type instead of one query per screen; an
        // empty screen list yields an empty dictionary.
        var entityTypes = await _db.EntityTypes.AsNoTracking()
            .Where(et => entityTypeIds.Contains(et.Id))
            .ToDictionaryAsync(et => et.Id, ct);

        return screens.Select(s =>
        {
            // A type id missing from the dictionary leaves et null, so both names fall back to
            // empty strings rather than throwing.
            entityTypes.TryGetValue(s.EntityTypeId, out var et);
            // The background version is set only when a background exists. The stored version
            // wins; otherwise it is derived from the created and modified times.
            return new EntityScreenDto(
                s.Id,
                s.Name,
                s.EntityTypeId,
                et?.NameAr ?? "",
                et?.NameEn ?? "",
                s.ScreenType,
                s.HasBackground,
                s.HasBackground ? (s.BackgroundImageVersion ?? EntityScreenBackground.VersionOf(s.CreatedAt, s.ModifiedAt)) : null,
                s.CanvasWidth,
                s.CanvasHeight,
                s.SortOrder,
                s.IconName,
                s.ItemCount);
        }).ToList();
    }
}
