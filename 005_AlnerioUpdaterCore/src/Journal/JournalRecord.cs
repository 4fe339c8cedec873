using System.Text.Json.Serialization;
using Alnerio.Updater.Core.State;

namespace Alnerio.Updater.Core.Journal;

/// <summary>One append-only journal line: a stage transition of one attempt.</summary>
public sealed record JournalRecord
{
    /// <summary>Per-attempt sequence number of this line.</summary>
    [JsonPropertyName("ordinal")]
    [JsonPropertyOrder(1)]
    public required long Ordinal { get; init; }

    /// <summary>Identifier of the update attempt this line belongs to.</summary>
    [JsonPropertyName("attemptId")]
    [JsonPropertyOrder(2)]
    public required string AttemptId { get; init; }

    /// <summary>The state the attempt entered with this line.</summary>
    [JsonPropertyName("state")]
    [JsonPropertyOrder(3)]
    public required UpdateState State { get; init; }

    /// <summary>When the transition was recorded.</summary>
    [JsonPropertyName("timestamp")]
    [JsonPropertyOrder(4)]
    public required DateTimeOffset Timestamp { get; init; }

    /// <summary>Server sequence of the release this attempt applies.</summary>
    [JsonPropertyName("releaseSequence")]
    [JsonPropertyOrder(5)]
    public long ReleaseSequence { get; init; }

    /// <summary>Version under update, when known at this stage.</summary>
    [JsonPropertyName("version")]
    [JsonPropertyOrder(6)]
    public string? Version { get; init; }
}
