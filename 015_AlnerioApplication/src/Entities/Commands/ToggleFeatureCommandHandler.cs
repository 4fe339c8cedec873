/*
 * Sets a tenant's feature flag. It first checks the name against the known feature list, then
 * updates the existing flag row or adds one. After saving, it drops the tenant's cached flag set
 * and reports the requested value along with whether the license grants it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Entities.DTOs;
using Alnerio.Domain.Common;
using Alnerio.Domain.Settings;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Application.POS.Services;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
namespace Alnerio.Application.Entities.Commands;
public class ToggleFeatureCommandHandler : IRequestHandler<ToggleFeatureCommand, FeatureFlagDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IMemoryCache _cache;
    private readonly ILicenseEntitlements _entitlements;
    private readonly ILogger<ToggleFeatureCommandHandler> _logger;
    public ToggleFeatureCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, IMemoryCache cache, ILicenseEntitlements entitlements, ILogger<ToggleFeatureCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _cache = cache;
        _entitlements = entitlements;
        _logger = logger;
    }
    public async Task<FeatureFlagDto> Handle(ToggleFeatureCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Toggling feature {FeatureName} to {IsEnabled} for tenant {TenantId}", request.FeatureName, request.IsEnabled, _tenant.TenantId);
        // The name is checked before any query, so a mistyped feature fails with FEATURE_UNKNOWN
        // and no row is ever created for it.
        if (!KnownFeatures.All.Contains(request.FeatureName))
            throw new DomainException("FEATURE_UNKNOWN", $"Unknown feature '{request.FeatureName}'.") { Details = new { flag = request.FeatureName } };
        var flag = await _db.FeatureFlags.FirstOrDefaultAsync(f => f.TenantId == _tenant.TenantId && f.FeatureName == request.FeatureName, ct);
        // This is an upsert keyed on tenant and feature name: a first toggle inserts the row, and
        // later toggles change it in place.
        if (flag is not null)
            flag.Toggle(request.IsEnabled);
        else
            _db.FeatureFlags.Add(FeatureFlag.Create(_tenant.TenantId, request.FeatureName, request.IsEnabled));
        await _db.SaveChangesAsync(ct);
        // The cache is dropped only after the save succeeds. The next read then reloads flags from
        // the database instead of serving the old value.
        _cache.Remove(FeatureFlagCache.Key(_tenant.TenantId));
        _logger.LogInformation("Feature {FeatureName} toggled to {IsEnabled} for tenant {TenantId}", request.FeatureName, request.IsEnabled, _tenant.TenantId);
        // Enabling is not gated on the license. A flag can be stored as enabled while the third
        // value reports it as not granted.
        return new FeatureFlagDto(request.FeatureName, request.IsEnabled, _entitlements.IsGranted(request.FeatureName));
    }
}
