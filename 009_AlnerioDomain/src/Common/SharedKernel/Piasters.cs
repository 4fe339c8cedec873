namespace Alnerio.Domain.Common.SharedKernel;

/// <summary>
/// Storage-boundary conversion between alnerio units (the domain's
/// <see cref="Money"/>) and persisted piasters (ADR-002's integer convention).
/// Both directions live here — callers never round-trip by hand, so the
/// rounding rule is identical at every site.
/// </summary>
public static class Piasters
{
    /// <summary>
    /// Both directions share this factor, so 12.345 pounds stores as 1235 and reads back as 12.35.
    /// </summary>
    private const decimal PiastersPerPound = 100m;

    /// <summary>Pounds → rounded piasters, ready for an integer column or payload.</summary>
    public static long From(decimal egp) => (long)Math.Round(egp * PiastersPerPound, MidpointRounding.AwayFromZero);

    /// <summary>Piasters → pounds.</summary>
    public static decimal ToEgp(long piasters) => piasters / PiastersPerPound;
}
