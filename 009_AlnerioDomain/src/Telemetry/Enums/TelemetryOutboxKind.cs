namespace Alnerio.Domain.Telemetry.Enums;

/// <summary>
/// Which insert endpoint forwards one telemetry outbox row: events or feedback.
/// </summary>
public enum TelemetryOutboxKind
{
    /// <summary>
    /// Persisted numbers; existing values must not change.
    /// </summary>
    Event = 0,
    Feedback = 1
}
