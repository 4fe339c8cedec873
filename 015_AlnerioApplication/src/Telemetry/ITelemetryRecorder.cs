/*
 * Supplies a recorder that does nothing and declares the contract for sending telemetry outbox
 * batches. The no-op recorder finishes every call at once and returns true from its once-per-day
 * call.
 */
using Alnerio.Domain.Telemetry.Enums;

namespace Alnerio.Application.Telemetry;

public sealed class NoOpTelemetryRecorder : ITelemetryRecorder
{
    public Task RecordEvent(string eventName, IReadOnlyDictionary<string, string> props) => Task.CompletedTask;
    public Task<bool> RecordOncePerDayAsync(string eventName, IReadOnlyDictionary<string, string> props, string claimKey) =>
        Task.FromResult(true);
    public Task RecordFeedback(FeedbackSubmission feedback) => Task.CompletedTask;
}

public interface ITelemetrySender
{
    /// <summary>
    /// Default interface member, so a sender that does not override it reports itself as enabled.
    /// </summary>
    bool IsEnabled => true;
    Task<bool> SendAsync(TelemetryOutboxKind kind, IReadOnlyList<string> payloadsJson, CancellationToken ct);
}
