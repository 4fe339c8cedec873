namespace Alnerio.Application.Updates;

/// <summary>
/// One audit step of an update attempt.
/// <para>Every field is mirrored verbatim from the persisted audit row; no
/// trust interpretation is applied. <see cref="Event"/> is an optional hint,
/// <see cref="Source"/> a free-form provenance label, <see cref="Actor"/> the
/// attribution of the step and <see cref="Detail"/> free text supplied by the
/// writer of the step.</para>
/// <para>Render these fields read-only; do not treat them as curated,
/// canonical or authenticated, and do not use them as an authorization
/// input.</para>
/// </summary>
public sealed record UpdateAttemptStepDto(
    DateTimeOffset At,
    string? Event,
    string Source,
    UpdateActorDto Actor,
    string? Detail);
