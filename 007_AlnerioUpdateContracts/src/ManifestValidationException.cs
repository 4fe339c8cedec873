namespace Alnerio.Update.Contracts;

/// <summary>
/// Thrown by the offline verifier entry points
/// (<see cref="SignedManifestCodec.VerifyAndParse"/>) when a well-formed,
/// correctly-signed manifest fails the FR-002..FR-010 semantic checks.
/// <see cref="Violations"/> carries the full rollup (NFR-004) — the verifier
/// never stops at the first problem. Round-transport code never throws this;
/// it returns the result instead, matching <see cref="SequenceDecision.Refuse"/>.
/// </summary>
public sealed class ManifestValidationException : Exception
{
    /// <summary>Every violation, in validation order. Never empty when thrown by
    /// <see cref="SignedManifestCodec.VerifyAndParse"/>.</summary>
    public IReadOnlyList<string> Violations { get; }

    public ManifestValidationException(ManifestValidationResult result)
        : base(BuildMessage(result))
    {
        // The base constructor call runs before this body, so a null result is already rejected
        // inside BuildMessage; this check restates the rule for the property assignment.
        ArgumentNullException.ThrowIfNull(result);
        Violations = result.Violations;
    }

    private static string BuildMessage(ManifestValidationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Each violation goes on its own indented bullet line; an empty rollup yields just the
        // header line with no bullets.
        return "manifest failed semantic validation:" + string.Concat(result.Violations.Select(v => "\n  - " + v));
    }
}
