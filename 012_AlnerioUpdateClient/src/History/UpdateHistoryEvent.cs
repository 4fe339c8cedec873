using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alnerio.Update.Client.History;

/// <summary>
/// Client-side outcome of a verified update attempt before and during the maintenance boundary.
/// </summary>
public enum UpdateAttemptOutcome
{
    Staged,
    Deferred,
    Triggered,
    Applied,
    RolledBack,
    VerificationFailed,
    BackupMissing,
    StopFailed,
    Quarantined,
    UnknownUpdate,
    LicenceRequired,
    RetryExhausted,
    /// <summary>
    /// Fallback when a recorded outcome cannot be classified.
    /// </summary>
    Unknown,
    /// <summary>Triggered and handed to the updater service, which has not started it yet.</summary>
    Pending,
    /// <summary>The updater service started the apply and has not finished it yet.</summary>
    InProgress,
}

/// <summary>
/// Which side reported an attempt step.
/// </summary>
public enum UpdateAttemptStepSource
{
    Server,
    Executor,
}

/// <summary>Exact machine names for client audit and diagnostics consumers.</summary>
public static class UpdateHistoryEvents
{
    /// <summary>
    /// Each value equals its member name; consumers compare against these exact strings, so
    /// renaming a member changes the wire name.
    /// </summary>
    public const string Checked = nameof(Checked);
    public const string Staged = nameof(Staged);
    public const string Deferred = nameof(Deferred);
    public const string Triggered = nameof(Triggered);
    public const string LicenceRequired = nameof(LicenceRequired);
    public const string RetryExhausted = nameof(RetryExhausted);
    public const string Applied = nameof(Applied);
    public const string RolledBack = nameof(RolledBack);
    public const string VerificationFailed = nameof(VerificationFailed);
    public const string BackupMissing = nameof(BackupMissing);
    public const string StopFailed = nameof(StopFailed);
    public const string Quarantined = nameof(Quarantined);
    public const string UnknownUpdate = nameof(UnknownUpdate);
}

/// <summary>
/// One line of the server's update event log (one NDJSON object per line, see
/// <see cref="FileUpdateHistorySink"/>). <see cref="Id"/> is the attempt id shared by every event of
/// one attempt (and by the updater's apply-history lines); <see cref="Event"/> is one of
/// <see cref="UpdateHistoryEvents"/>.
/// </summary>
public sealed record UpdateHistoryEvent(
    [property: JsonPropertyName("id"), JsonPropertyOrder(1)] string Id,
    [property: JsonPropertyName("at"), JsonPropertyOrder(2)] DateTimeOffset At,
    [property: JsonPropertyName("event"), JsonPropertyOrder(3)] string Event,
    [property: JsonPropertyName("seq"), JsonPropertyOrder(4)] long Seq,
    [property: JsonPropertyName("from"), JsonPropertyOrder(5)] string? FromVersion,
    [property: JsonPropertyName("to"), JsonPropertyOrder(6)] string? ToVersion,
    [property: JsonPropertyName("kind"), JsonPropertyOrder(7)] string? Kind,
    [property: JsonPropertyName("actor"), JsonPropertyOrder(8)] UpdateActor Actor,
    [property: JsonPropertyName("detail"), JsonPropertyOrder(9),
        JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Detail)
{
    /// <summary>Line format version.</summary>
    [JsonPropertyName("v"), JsonPropertyOrder(0)]
    public int V { get; init; } = 1;

    /// <summary>Compact JSON, no trailing newline (the sink adds it).</summary>
    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>Reads one line back; false for a blank, malformed or id/event-less line.</summary>
    public static bool TryParse(string line, [NotNullWhen(true)] out UpdateHistoryEvent? parsed)
    {
        parsed = null;
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        try
        {
            var candidate = JsonSerializer.Deserialize<UpdateHistoryEvent>(line);
            if (candidate is null || string.IsNullOrWhiteSpace(candidate.Id) || string.IsNullOrWhiteSpace(candidate.Event))
            {
                return false;
            }

            parsed = candidate with { Actor = candidate.Actor ?? UpdateActor.System };
            return true;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return false;
        }
    }
}

/// <summary>
/// The local update history sink.
/// </summary>
public interface IUpdateHistorySink { void Append(UpdateHistoryEvent evt); }
