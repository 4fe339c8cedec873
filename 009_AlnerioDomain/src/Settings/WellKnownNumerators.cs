namespace Alnerio.Domain.Settings;

/// <summary>
/// The default numerator is WELL-KNOWN (stable across installations and across
/// rebuilds) so other well-known rows can reference it before admin setup.
/// </summary>
public static class WellKnownNumerators
{
    /// <summary>Invariant SystemKey of the default numerator.</summary>
    public const string DefaultSystemKey = "default";

    /// <summary>Seed name of the default numerator (admin's display string).</summary>
    public const string DefaultName = "Default";

    /// <summary>Stable identifier of the numerator with SystemKey = "default".</summary>
    public static readonly Guid DefaultId = new("0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0");
}
