/*
 * Immutable record of one timestamped event with its source, actor and optional detail.
 */
namespace Alnerio.Update.Client.History;

public sealed record UpdateAttemptStep(
    DateTimeOffset At,
    string Event,
    UpdateAttemptStepSource Source,
    UpdateActor Actor,
    string? Detail);
