using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alnerio.Update.Client.History;

/// <summary>
/// Un tentativo di aggiornamento della storia applicativa.
/// </summary>
public sealed record UpdateAttempt(
    string Id,
    long Seq,
    DateTimeOffset At,
    string FromVersion,
    string ToVersion,
    string Kind,
    UpdateActor Actor,
    UpdateAttemptOutcome Outcome,
    string? Detail,
    string? ExecutorOutcome,
    bool ExecutorHistoryAvailable,
    IReadOnlyList<UpdateAttemptStep> Timeline,
    UpdateAttemptOutcome ServerOutcome)
{
    /// <summary>True quando Outcome è uno stato finale.</summary>
    public bool IsTerminal => Outcome is not (UpdateAttemptOutcome.Pending
        or UpdateAttemptOutcome.InProgress);
}
