namespace Alnerio.Application.Identity.Trial;

/// <summary>The applied outcome of one trial-anchor observation.</summary>
/// <param name="AnchorUtc">The anchor in effect after this run.</param>
/// <param name="FileStartUtc">The UTC file anchor, or <see langword="null"/>.</param>
/// <param name="DatabaseStartUtc">The database anchor, or <see langword="null"/>.</param>
/// <param name="EvidenceStartUtc">The earliest install evidence, or <see langword="null"/>.</param>
/// <param name="TamperReason">The observable tamper reason, or <see langword="null"/>.</param>
/// <param name="Changed">True when this observation replaced at least one stored anchor.</param>
public sealed record TrialAnchorOutcome(
    DateTime AnchorUtc,
    DateTime? FileStartUtc,
    DateTime? DatabaseStartUtc,
    DateTime? EvidenceStartUtc,
    string? TamperReason,
    bool Changed);
