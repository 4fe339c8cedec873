using System.Globalization;
using Microsoft.Extensions.Configuration;

namespace Alnerio.Application.Printing.Dispatch;

/// <summary>
/// Thresholds the print-dispatch worker uses to tell a healthy queue apart from a
/// stuck one. A stuck job is invisible without these: it stays <c>Queued</c> behind
/// a device host that has stopped heartbeating while the host's status still reads
/// Online, so the only symptom is staff waiting for a label.
/// </summary>
public sealed class PrintDispatchOptions
{
    /// <summary>
    /// The three keys read whole numbers: the first and last in seconds, the middle one in minutes,
    /// matching the suffix each carries.
    /// </summary>
    public const string StuckAlertAfterSecondsKey = "Printing:StuckAlertAfterSeconds";
    public const string StuckJobMaxAgeMinutesKey = "Printing:StuckJobMaxAgeMinutes";
    public const string FallbackAfterSecondsKey = "Printing:FallbackAfterSeconds";

    /// <summary>
    /// How long a job may stay queued before the server treats the device host as
    /// gone and prints it itself. This measures the age of the job rather than the
    /// last printer heartbeat.
    /// </summary>
    public TimeSpan FallbackAfter { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// How long a job must wait before the worker considers it stuck. The device host
    /// takes under a second end to end, so anything older than this is a real fault:
    /// the host has stalled, or its agent has stopped running.
    /// </summary>
    public TimeSpan StuckAlertAfter { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// How long a job may wait before it is no longer worth printing at all. Past
    /// this the worker stops ringing and lets it age out, because a label that arrives
    /// forty minutes late does more harm than the fault it signals.
    /// </summary>
    public TimeSpan StuckJobMaxAge { get; init; } = TimeSpan.FromMinutes(30);

    /// <summary>
    /// A missing or unparsable value falls back to the default; a negative value is
    /// clamped to zero.
    /// </summary>
    public static PrintDispatchOptions From(IConfiguration config) =>
        new()
        {
            StuckAlertAfter = ReadInt(config, StuckAlertAfterSecondsKey) is { } seconds
                ? TimeSpan.FromSeconds(Math.Max(0, seconds))
                : new PrintDispatchOptions().StuckAlertAfter,
            StuckJobMaxAge = ReadInt(config, StuckJobMaxAgeMinutesKey) is { } minutes
                ? TimeSpan.FromMinutes(Math.Max(0, minutes))
                : new PrintDispatchOptions().StuckJobMaxAge,
            FallbackAfter = ReadInt(config, FallbackAfterSecondsKey) is { } fallbackSeconds
                ? TimeSpan.FromSeconds(Math.Max(0, fallbackSeconds))
                : new PrintDispatchOptions().FallbackAfter,
        };

    /// <summary>
    /// Parses with the invariant culture so a host locale cannot change how digits or a sign are
    /// read; an empty or non-numeric value yields null rather than zero, so the caller keeps its
    /// default.
    /// </summary>
    private static int? ReadInt(IConfiguration config, string key) =>
        int.TryParse(config[key], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
}
