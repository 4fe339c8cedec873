namespace Alnerio.Application.Telemetry;

/// <summary>
/// Records usage events and feedback into the inert local outbox. Nothing here sends: the
/// connector owns the one-way hop to the remote service, and its absence leaves the outbox
/// ticking and discarding with the kill switch off. Every method swallows its own failures,
/// so no caller ever needs its own guard and a broken outbox cannot take the app with it.
/// </summary>
public interface ITelemetryRecorder
{
    /// <summary>Queues one usage event, subject to the settings and the opt-outs.</summary>
    Task RecordEvent(string eventName, IReadOnlyDictionary<string, string> props);

    /// <summary>
    /// Records an event at most once per local day under <paramref name="claimKey"/>, for
    /// events that would otherwise be emitted from every reader. Resolves <c>true</c> when
    /// this call queued the event and <c>false</c> when an earlier one already had, including
    /// when nothing could be queued at all: the caller takes <c>true</c> as "this is the
    /// first for today" and nothing else, so a closed door degrades to an honest none.
    /// </summary>
    Task<bool> RecordOncePerDayAsync(
        string eventName,
        IReadOnlyDictionary<string, string> props,
        string claimKey);

    /// <summary>Queues customer feedback, which leaves the switch, the app version and the vertical out.</summary>
    Task RecordFeedback(FeedbackSubmission feedback);
}
