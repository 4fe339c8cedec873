using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Entities.DTOs;
using Alnerio.Domain.Settings;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Entities.Queries;

public partial record GetFeaturesQuery : IRequest<List<FeatureFlagDto>>;

public class GetFeaturesQueryHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    ILicenseEntitlements entitlements,
    ILogger<GetFeaturesQueryHandler> logger)
    : IRequestHandler<GetFeaturesQuery, List<FeatureFlagDto>>
{
    public async Task<List<FeatureFlagDto>> Handle(GetFeaturesQuery request, CancellationToken ct)
    {
        logger.LogInformation("Getting feature flags");

        // Load all stored flags for this tenant. Names not in the table read as disabled.
        var stored = await db.FeatureFlags
            .AsNoTracking()
            .Where(f => f.TenantId == tenant.TenantId)
            .OrderBy(f => f.FeatureName)
            .ToListAsync(ct);
        // Assumes at most one row per feature name for a tenant; a duplicate name makes
        // ToDictionary throw.
        var byName = stored.ToDictionary(f => f.FeatureName, f => f.IsEnabled);

        // Union the known-features catalog with any other stored rows of the tenant.
        var names = KnownFeatures.All.Union(byName.Keys, StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal);

        // Each known or stored name appears once, in ordinal order; a name with no stored row
        // reports disabled, and the licence grant is checked independently of the stored state.
        return names
            .Select(n => new FeatureFlagDto(n, byName.GetValueOrDefault(n), entitlements.IsGranted(n)))
            .ToList();
    }
}
