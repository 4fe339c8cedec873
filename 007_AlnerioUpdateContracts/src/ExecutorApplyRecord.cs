using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alnerio.Update.Contracts;

/// <summary>
/// One execution-record line (FR-020): a terminal outcome of a runner-attempted
/// apply — <c>success</c> / <c>failed</c> / <c>rolled-back</c>
/// ("what the install did", research.md D10, FR-019). Serialized as ONE JSON
/// object on its own line, appended under one exclusive lock. Versioned core —
/// §4.2's journal/record families bind it: it ships with the .NET 10
/// self-contained runner both admin apps embed (research.md D11), and the
/// updater forwards it bounded.
/// </summary>
/// <param name="Id">Execution id — pairs the <c>started</c> line with the
/// <c>finished</c> line; also the host component-mutation gate marker.</param>
/// <param name="Phase"><c>started</c> / <c>finished</c>.</param>
/// <param name="At">Transition time (always present).</param>
/// <param name="Seq">Accepted manifest sequence being resolved — 0 for the
/// Windows self-update path.</param>
/// <param name="From">Version installed before the attempt — omitted when
/// unknown (the Windows path's own record).</param>
/// <param name="To">Version the attempt targeted — omitted on the Windows
/// path.</param>
/// <param name="Outcome"><c>success</c> / <c>failed</c> / <c>rolled-back</c> —
/// omitted on a <c>started</c> record.</param>
/// <param name="Reason">Bounded failure fingerprint — omitted on success.</param>
public sealed record ExecutorApplyRecord(
    [property: JsonPropertyName("id"), JsonPropertyOrder(1)] string Id,
    [property: JsonPropertyName("phase"), JsonPropertyOrder(2)] string Phase,
    [property: JsonPropertyName("at"), JsonPropertyOrder(3)] DateTimeOffset At,
    [property: JsonPropertyName("seq"), JsonPropertyOrder(4)] long Seq,
    [property: JsonPropertyName("from"), JsonPropertyOrder(5)] string? From,
    [property: JsonPropertyName("to"), JsonPropertyOrder(6)] string? To,
    [property: JsonPropertyName("outcome"), JsonPropertyOrder(7)] string? Outcome,
    [property: JsonPropertyName("reason"), JsonPropertyOrder(8)] string? Reason)
{
    /// <summary>The <see cref="Phase"/> a record appended before the install starts.</summary>
    public const string PhaseStarted = "started";

    /// <summary>The <see cref="Phase"/> of the terminal record.</summary>
    public const string PhaseFinished = "finished";

    /// <summary>The canonical byte form: compact, declared property order, no
    /// trailing newline (the caller adds the line terminator).</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>
    /// Strict-enough parse for reading the record back (recovery, status):
    /// returns false on empty input, malformed JSON, or a record missing
    /// <see cref="Id"/> / <see cref="Phase"/>. Not a signature or hash boundary —
    /// the record is host-trusted input the author itself wrote.
    /// </summary>
    public static bool TryParse(string line, [NotNullWhen(true)] out ExecutorApplyRecord? parsed)
    {
        // Cleared up front so every false return, including the catch path, leaves the out value
        // null, as NotNullWhen(true) promises.
        parsed = null;
        // Blank or whitespace-only lines are refused before the serializer runs, so a trailing
        // empty line in the record file reads as false, not as an exception.
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        try
        {
            // A JSON null literal deserializes to a null record without throwing, which is why the
            // null check follows.
            var candidate = JsonSerializer.Deserialize<ExecutorApplyRecord>(line, Options);
            // Members absent from the JSON come back null even though Id and Phase are declared
            // non-nullable, so the emptiness check is what actually enforces them.
            if (candidate is null
                || string.IsNullOrWhiteSpace(candidate.Id)
                || string.IsNullOrWhiteSpace(candidate.Phase))
            {
                return false;
            }

            // Only the two declared phases are accepted; any other phase value, in any letter
            // case, is treated as unreadable rather than passed on.
            if (candidate.Phase is not (PhaseStarted or PhaseFinished))
            {
                return false;
            }

            parsed = candidate;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // Only parse failures map to false; any other exception type still propagates to the
            // caller.
            return false;
        }
    }

    /// <summary>Compact (non-indented) serializer options shared by
    /// <see cref="ToJson"/> and <see cref="TryParse"/>.</summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = false };
}
