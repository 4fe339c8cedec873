namespace Alnerio.Update.Contracts;

/// <summary>
/// The FR-002..FR-010 close (research.md D2): every validator collects
/// violations into one rollup (NFR-004) rather than throwing at the first.
/// Semantic — not structural (schema keywords cannot express inter-field
/// consistency, D11). <see cref="IsValid"/> ⇔ <see cref="Violations"/> is
/// empty, so <see cref="Valid"/> is the canonical "no violations" instance.
/// </summary>
public sealed class ManifestValidationResult
{
    /// <summary>Human-readable violation strings, in validation order.</summary>
    public IReadOnlyList<string> Violations { get; }

    /// <summary>True when <see cref="Violations"/> is empty.</summary>
    public bool IsValid => Violations.Count == 0;

    /// <summary>The no-violation result — the canonical <see cref="IsValid"/> ⇔
    /// no-violations instance.</summary>
    public static ManifestValidationResult Valid { get; } = new(Array.Empty<string>());

    /// <summary>
    /// Private so that callers go through FromViolations, which maps every empty list to the single
    /// shared Valid instance.
    /// </summary>
    private ManifestValidationResult(IReadOnlyList<string> violations) => Violations = violations;

    /// <summary>Builds a result from an already-collected rollup: empty →
    /// <see cref="Valid"/>; non-empty → an invalid result carrying the list as
    /// is (validators collect in order — FR-010).</summary>
    public static ManifestValidationResult FromViolations(IReadOnlyList<string> violations) =>
        violations.Count == 0 ? Valid : new ManifestValidationResult(violations);

    /// <summary>The FR-028 single-reason-line form: every violation joined in
    /// validation order with "; " (empty for a valid result) — reason text
    /// never names the package path (FR-029).</summary>
    public string ToReasonString() => string.Join("; ", Violations);
}
