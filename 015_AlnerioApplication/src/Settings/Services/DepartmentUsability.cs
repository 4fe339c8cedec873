using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Domain.Settings.Enums;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Settings.Services;

/// <summary>
/// One definition of "can this department be used at all right now", so a department
/// that shows as usable can never then refuse to open.
/// </summary>
public static class DepartmentUsability
{
    /// <summary>
    /// These codes are returned to callers, so renaming one changes what they receive.
    /// </summary>
    public const string MissingPermission = "MISSING_PERMISSION";
    public const string FeatureDisabled = "FEATURE_DISABLED";
    public const string NoEntityScreen = "NO_ENTITY_SCREEN";

    /// <summary>
    /// The permission and the feature a mode needs. Null when the mode asks for nothing
    /// named.
    /// </summary>
    public static (string? Permission, string? Feature) RequirementsFor(DepartmentEntryMode mode) =>
        mode switch
        {
            DepartmentEntryMode.Customers =>
                (Permission: "customers:view", Feature: null),
            _ => (Permission: null, Feature: null),
        };

    /// <summary>Null when usable; otherwise one of the three codes above.</summary>
    public static string? UnusableReason(
        DepartmentEntryMode mode,
        Func<string, bool> hasPermission,
        Func<string, bool> isFeatureEnabled,
        bool hasDrawableEntityScreen)
    {
        // Customers needs "customers:view" and no feature; every other mode needs neither.
        var (permission, feature) = RequirementsFor(mode);

        // Checks run in a fixed order, so a department failing several reports the permission code
        // first, then the feature, then the screen.
        if (permission is not null && !hasPermission(permission))
            return MissingPermission;
        if (feature is not null && !isFeatureEnabled(feature))
            return FeatureDisabled;
        // Only EntityScreen needs a drawable screen.
        if (mode == DepartmentEntryMode.EntityScreen && !hasDrawableEntityScreen)
            return NoEntityScreen;
        return null;
    }

    /// <summary>
    /// The database half of the pre-flight: feature flags and entity screens are facts in
    /// the database, so they are looked up here and handed to <see cref="UnusableReason"/>.
    /// </summary>
    public static async Task<string?> UnusableReasonAsync(
        ITenantDbContext db, Guid tenantId, Department department,
        Func<string, bool> hasPermission, ILicenseEntitlements entitlements,
        CancellationToken ct = default)
    {
        var (_, feature) = RequirementsFor(department.EntryMode);
        // A feature counts as on when either the tenant's flag is enabled or the licence grants
        // it, and the flag query is skipped when the mode needs no feature.
        var featureEnabled = feature is null
            || await db.FeatureFlags.AnyAsync(
                f => f.TenantId == tenantId && f.FeatureName == feature && f.IsEnabled, ct)
            || entitlements.IsGranted(feature);

        // Short-circuits so the screen queries run only for EntityScreen, the one mode whose verdict
        // depends on them.
        var hasDrawable = department.EntryMode != DepartmentEntryMode.EntityScreen
            || await HasDrawableScreenAsync(db, tenantId, department.Id, ct);

        // The feature answer is already resolved, so the delegate ignores its argument and returns
        // the looked-up value.
        return UnusableReason(department.EntryMode, hasPermission, _ => featureEnabled, hasDrawable);
    }

    /// <summary>
    /// Whether a ticket of this department would resolve <i>some</i> entity screen: one of
    /// the department's selected screens, or any of the tenant's when none is selected.
    /// </summary>
    private static async Task<bool> HasDrawableScreenAsync(
        ITenantDbContext db, Guid tenantId, Guid departmentId, CancellationToken ct)
    {
        var selected = await db.DepartmentEntityScreens.AsNoTracking()
            .Where(s => s.TenantId == tenantId && s.DepartmentId == departmentId)
            .Select(s => s.EntityScreenId)
            .ToListAsync(ct);

        // An empty selection means no restriction, so any tenant screen counts; a selection whose
        // screens have all been deleted yields false rather than widening to the tenant.
        return selected.Count == 0
            ? await db.EntityScreens.AnyAsync(s => s.TenantId == tenantId, ct)
            : await db.EntityScreens.AnyAsync(s => selected.Contains(s.Id), ct);
    }
}
