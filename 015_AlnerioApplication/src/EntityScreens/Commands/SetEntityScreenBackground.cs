/*
 * Two handlers set and clear the background image of one screen, finding it by id within the
 * current tenant. Setting normalizes the image data first, then loads the screen and stores the
 * image with the current UTC time. It then saves, logs the new version and data length, and
 * returns an info DTO marked as having a background. Clearing loads the screen the same way and
 * writes only when an image is present. Both throw NotFoundException when no matching screen
 * exists.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.EntityScreens.DTOs;
using Alnerio.Domain.Entities.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.EntityScreens.Commands;

/// <summary>Replaces (or inserts) the whole-screen background image for a screen.</summary>
public class SetEntityScreenBackgroundCommandHandler : IRequestHandler<SetEntityScreenBackgroundCommand, EntityScreenBackgroundInfoDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<SetEntityScreenBackgroundCommandHandler> _logger;

    public SetEntityScreenBackgroundCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<SetEntityScreenBackgroundCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<EntityScreenBackgroundInfoDto> Handle(SetEntityScreenBackgroundCommand request, CancellationToken ct)
    {
        // Normalizing first means the data stored and the length logged are the normalized value,
        // not the raw request data.
        var normalized = EntityScreenBackground.Normalize(request.ImageData);

        // Filtering on tenant as well as id makes a screen owned by another tenant look the same
        // as a missing one: both throw NotFoundException.
        var screen = await _db.EntityScreens.FirstOrDefaultAsync(s => s.Id == request.ScreenId && s.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException("EntityScreen", request.ScreenId);

        screen.SetBackground(normalized, DateTime.UtcNow);
        await _db.SaveChangesAsync(ct);

        // This is read after SaveChangesAsync, and the null-forgiving operator relies on
        // SetBackground having given BackgroundVersion a value.
        var version = screen.BackgroundVersion!.Value;
        _logger.LogInformation("Entity screen {ScreenId} background set (v{Version}, {Length} chars)", screen.Id, version, normalized.Length);
        return new EntityScreenBackgroundInfoDto(screen.Id, true, version);
    }
}

/// <summary>Drops the background (no-op clear if there is none).</summary>
public class RemoveEntityScreenBackgroundCommandHandler : IRequestHandler<RemoveEntityScreenBackgroundCommand, EntityScreenBackgroundInfoDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<RemoveEntityScreenBackgroundCommandHandler> _logger;

    public RemoveEntityScreenBackgroundCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<RemoveEntityScreenBackgroundCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<EntityScreenBackgroundInfoDto> Handle(RemoveEntityScreenBackgroundCommand request, CancellationToken ct)
    {
        var screen = await _db.EntityScreens.FirstOrDefaultAsync(s => s.Id == request.ScreenId && s.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException("EntityScreen", request.ScreenId);

        // With no stored image, nothing is saved or logged and the same response is returned, so
        // repeating a remove gives the same result.
        if (screen.BackgroundImageData != null)
        {
            screen.RemoveBackground(DateTime.UtcNow);
            await _db.SaveChangesAsync(ct);
            _logger.LogInformation("Entity screen {ScreenId} background removed", screen.Id);
        }

        // This reports no background and no version whether or not an image was actually removed.
        return new EntityScreenBackgroundInfoDto(screen.Id, false, null);
    }
}
