/*
 * Names the fixed set of feature flag keys and gathers them in All, so a flag name can be checked
 * against the known list.
 */
using System.Collections.Generic;

namespace Alnerio.Domain.Settings;

/// <summary>
/// Known feature names used in feature flags.
/// </summary>
public static class KnownFeatures
{
    /// <summary>
    /// All compares with StringComparer.Ordinal, so a lookup must match the exact case. For
    /// example, "inventory" is not in All.
    /// </summary>
    public const string Inventory = "Inventory";
    public const string Printing = "Printing";
    public const string KitchenDisplay = "KitchenDisplay";
    public const string Pharmacy = "Pharmacy";
    public const string Electronics = "Electronics";
    public const string Procurement = "Procurement";
    public const string DailyAvailability = "DailyAvailability";

    /// <summary>All known features for validation purposes.</summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Inventory,
        Printing,
        KitchenDisplay,
        Pharmacy,
        Electronics,
        Procurement,
        DailyAvailability
    };
}
