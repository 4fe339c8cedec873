namespace Alnerio.Update.Contracts;

/// <summary>
/// The three value-typed update-kind strings. An unknown value fails closed in a
/// later feature's command execution (FA-005); harmless field today — the agent's
/// download-and-save-only never executes anything, so the kind is recorded but
/// nothing branches on its presence.
/// </summary>
public static class UpdateKinds
{
    /// <summary>
    /// Comparison in IsKnown is ordinal and case-sensitive, so these exact lowercase strings are
    /// the only accepted values.
    /// </summary>
    public const string Security = "security";
    public const string Patch = "patch";
    public const string Feature = "feature";

    /// <summary>True for a recognized kind string.</summary>
    public static bool IsKnown(string value) => value == Security || value == Patch || value == Feature;
}
