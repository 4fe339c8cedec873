namespace Alnerio.Domain.Settings;

/// <summary>
/// Tenant-level default for the offer when a returning check of a
/// held entity screen (table) finds it still held by the previous check — claim
/// the table, share it, or open without the table picker. The cashier's own
/// choice remains the arbiter: the UI treats this value as a pre-selection.
/// </summary>
public static class ReopenHeldEntitiesPolicies
{
    public const string Ask = "ask";
    public const string Share = "share";
    public const string Without = "without";

    public static readonly IReadOnlyList<string> All = new[] { Ask, Share, Without };

    /// <summary>
    /// Exact, case-sensitive match; "Ask" is invalid. Null returns false instead of throwing.
    /// </summary>
    public static bool IsValid(string value) => value is not null && All.Contains(value);
}
