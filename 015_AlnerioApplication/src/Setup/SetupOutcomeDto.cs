namespace Alnerio.Application.Setup;

/// <summary>The outcome of a setup finalize; <see cref="Starter"/> is one of
/// <see cref="SetupStarterOutcomes"/>.</summary>
public sealed record SetupOutcomeDto(
    string Starter,
    IReadOnlyList<string> AppliedBundles,
    Guid? DefaultDepartmentId,
    string? SkippedReason)
{
    /// <summary>
    /// Returns this outcome with a missing <see cref="AppliedBundles"/> replaced by an empty list.
    /// </summary>
    public SetupOutcomeDto WithMissingListsEmpty() =>
        AppliedBundles is not null ? this : this with { AppliedBundles = Array.Empty<string>() };

    /// <summary>
    /// Bundles are compared element by element in order, so two outcomes with equal bundles in
    /// separate lists are equal. A null list equals only another null.
    /// </summary>
    public bool Equals(SetupOutcomeDto? other) =>
        other is not null
        && Starter == other.Starter
        && (AppliedBundles is null
            ? other.AppliedBundles is null
            : other.AppliedBundles is not null && AppliedBundles.SequenceEqual(other.AppliedBundles))
        && DefaultDepartmentId == other.DefaultDepartmentId
        && SkippedReason == other.SkippedReason;

    /// <summary>
    /// The hash uses only the bundle count, which stays consistent with Equals: equal sequences
    /// have equal counts. Null and an empty list both hash as 0 but are not equal.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Starter, AppliedBundles?.Count ?? 0, DefaultDepartmentId, SkippedReason);
}
