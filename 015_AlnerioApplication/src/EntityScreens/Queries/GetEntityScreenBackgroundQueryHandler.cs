/*
 * Serves one screen's stored background image for the current tenant. Handle reads only four
 * columns of the screen row, without change tracking, and filters on both screen id and tenant id,
 * so a screen owned by another tenant looks the same as a missing one. It then decodes the stored
 * data into a content type and bytes and returns them with a version value.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.EntityScreens.DTOs;
using Alnerio.Mediation;
using Alnerio.Domain.Entities.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.EntityScreens.Queries;

public class GetEntityScreenBackgroundQueryHandler : IRequestHandler<GetEntityScreenBackgroundQuery, EntityScreenBackgroundFile>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public GetEntityScreenBackgroundQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<EntityScreenBackgroundFile> Handle(GetEntityScreenBackgroundQuery request, CancellationToken ct)
    {
        var background = await _db.EntityScreens
            .AsNoTracking()
            .Where(s => s.Id == request.ScreenId && s.TenantId == _tenant.TenantId)
            .Select(s => new
            {
                s.BackgroundImageData,
                s.CreatedAt,
                s.ModifiedAt,
                s.BackgroundImageVersion
            })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("EntityScreen", request.ScreenId);

        // When the stored data cannot be decoded, the NotFoundException names the background
        // rather than the screen, which separates an unusable image from an absent screen.
        if (!EntityScreenBackground.TryDecode(
            background.BackgroundImageData,
            out var contentType,
            out var content))
        {
            throw new NotFoundException("EntityScreenBackground", request.ScreenId);
        }

        // A stored BackgroundImageVersion wins; only when it is null is a version derived from
        // CreatedAt and ModifiedAt.
        return new EntityScreenBackgroundFile(
            request.ScreenId,
            contentType!,
            content!,
            background.BackgroundImageVersion
                ?? EntityScreenBackground.VersionOf(background.CreatedAt, background.ModifiedAt));
    }
}
