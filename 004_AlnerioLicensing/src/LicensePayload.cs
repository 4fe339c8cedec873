/*
 * Defines string IDs for license plans, server support tiers and paid entitlements, each with a
 * list of its known values.
 */
namespace Alnerio.Licensing;

/// <summary>Known plan IDs.</summary>
public static class LicensePlans
{
    public const string Free     = "free";
    public const string Pilot    = "pilot";
    public const string Standard = "standard";

    /// <summary>
    /// Lists each plan constant once, in declaration order. The plan Standard has the same value as
    /// the support tier Standard, but the two sets are separate.
    /// </summary>
    public static readonly string[] All = [Free, Pilot, Standard];
}

/// <summary>Known server support tiers.</summary>
public static class LicenseSupportTiers
{
    public const string None = "none";
    public const string Standard = "standard";
    public const string Priority = "priority";

    public static readonly string[] All = [None, Standard, Priority];
}

/// <summary>Known paid product entitlements.</summary>
public static class LicenseEntitlementCatalog
{
    /// <summary>Paid feature-update lane.</summary>
    public const string FeatureUpdates = "updates.feature";

    /// <summary>
    /// Pairs each entitlement ID with a readable description; it holds one entry.
    /// </summary>
    public static readonly IReadOnlyList<(string Id, string Description)> Known =
    [
        (FeatureUpdates, "Paid feature-update lane (minor/alnerio releases marked as features)"),
    ];
}
