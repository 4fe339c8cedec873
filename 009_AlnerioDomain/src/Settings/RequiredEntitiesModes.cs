namespace Alnerio.Domain.Settings;

/// <summary>
/// How strictly a sale commits the entities its department requires
/// (e.g. "choose a table for next time" vs blocking the pay).
///
/// Confirm — the cashier sees the prompt but may continue without the table.
/// Strict — the prompt stays open until a table is chosen.
/// Off    — departments do not require entities in this installation.
/// </summary>
public static class RequiredEntitiesModes
{
    public const string Confirm = "Confirm";
    public const string Strict = "Strict";
    public const string Off = "Off";

    public static readonly IReadOnlyList<string> All = new[] { Confirm, Strict, Off };

    /// <summary>
    /// Case-sensitive with capitalised values, unlike the lower-case ReopenHeldEntitiesPolicies;
    /// "strict" is invalid.
    /// </summary>
    public static bool IsValid(string value) => value is not null && All.Contains(value);
}
