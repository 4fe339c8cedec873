namespace Alnerio.Application.Entities.DTOs;

/// <summary>
/// Effective view of a <c>FeatureFlag</c> row joined with its catalog metadata — the
/// shell side-nav resolver and the Feature Flag Studio listing both project here.
/// <para>
/// <paramref name="GrantedByLicense"/> is a <b>runtime-resolved</b> marker (never
/// persisted — no entity/column change, so no Migration Gate impact): <c>true</c> when
/// the flag is effectively enabled <i>only</i> because its grant is covered by the
/// active installation license (the <c>ILicenseProvider</c> seam), as opposed to an
/// explicit DB <c>FeatureFlag.IsEnabled = true</c> toggle. The breakdown's "Licensed"
/// count and the side-nav "Cannot be disabled from here" badge read it — both stay
/// display-only, since the UI toggle path deliberately ignores the license seam
/// (<c>IsLocked</c> is always <c>false</c> on a persisted row).
/// </para>
/// </summary>
public record FeatureFlagDto(
    string Name,
    bool IsEnabled,
    bool GrantedByLicense = false
);
