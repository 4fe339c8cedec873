/*
 * Builds an ordered list of setup checks for a business type, each with a fixed key and a
 * severity. Products and categories always come first. Opening stock and tables are added
 * according to case-insensitive business-type sets. Numbering, stores and receipts are always
 * appended last as Required.
 */
namespace Alnerio.Domain.Settings;

/// <summary>A keyed requirement for setup readiness: the key is the fixed domain
/// identifier; the display name is the localized catalog's job.</summary>
public sealed record SetupRequirementDef(string Key, RequirementSeverity Severity);

/// <summary>
/// Business-type specific setup impact. The base universe (numbering,
/// stores, receipts) is constant; business types only add/alter requirements.
/// </summary>
public static class SetupRequirements
{
    public const string NumberingKey = "numbering";
    public const string StoresKey = "stores";
    public const string ReceiptsKey = "receipts";

    /// <summary>
    /// The OrdinalIgnoreCase comparer lets "Pharmacy" and "PHARMACY" match the same way.
    /// </summary>
    private static readonly HashSet<string> StockRequired = new(StringComparer.OrdinalIgnoreCase)
    {
        "electronics", "pharmacy"
    };

    private static readonly HashSet<string> StockRecommended = new(StringComparer.OrdinalIgnoreCase)
    {
        "fnb", "restaurant", "cafe", "bakery", "retail", "grocery", "supermarket"
    };

    private static readonly HashSet<string> FoodService = new(StringComparer.OrdinalIgnoreCase)
    {
        "fnb", "restaurant", "cafe", "bakery"
    };

    public static IReadOnlyList<SetupRequirementDef> For(string? businessType)
    {
        // Null becomes an empty string, which is in no set, so it yields only the five base
        // entries.
        var t = businessType?.Trim() ?? string.Empty;
        var result = new List<SetupRequirementDef>
        {
            new("products", RequirementSeverity.Required),
            new("categories", RequirementSeverity.Recommended)
        };
        // The else-if adds openingStock at most once, and the Required sets win. "electronics" and
        // "pharmacy" appear only in StockRequired, so they never fall through.
        if (StockRequired.Contains(t))
        {
            result.Add(new SetupRequirementDef("openingStock", RequirementSeverity.Required));
        }
        else if (StockRecommended.Contains(t))
        {
            result.Add(new SetupRequirementDef("openingStock", RequirementSeverity.Recommended));
        }
        // Example: " Restaurant " trims to "Restaurant". It then gives products, categories,
        // openingStock Recommended, tables Recommended, numbering, stores and receipts.
        if (FoodService.Contains(t))
        {
            result.Add(new SetupRequirementDef("tables", RequirementSeverity.Recommended));
        }
        result.Add(new SetupRequirementDef(NumberingKey, RequirementSeverity.Required));
        result.Add(new SetupRequirementDef(StoresKey, RequirementSeverity.Required));
        result.Add(new SetupRequirementDef(ReceiptsKey, RequirementSeverity.Required));
        return result;
    }
}
