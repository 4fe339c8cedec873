using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Alnerio.Application.Identity.Services;

/// <summary>
/// Makes the running till version visible from the backend. The value rides
/// authenticated terminal requests as a header and is kept as one value on
/// <c>Terminal</c>, not a timeline/per-event log.
/// </summary>
public static partial class TerminalVersionTelemetry
{
    /// <summary>
    /// Neutral name for "what version reported this".
    /// </summary>
    public const string HeaderName = "X-Alnerio-Terminal-Version";

    /// <summary>Cap before the pattern check — anything longer is rejected outright, not truncated into a plausible-looking value.</summary>
    public const int MaxLength = 48;

    /// <remarks>
    /// GeneratedRegex, not RegexOptions.Compiled: this is a fixed literal
    /// anchored at ^...$, so there's no dynamic construction anyway.
    /// </remarks>
    [GeneratedRegex(@"^\d+\.\d+\.\d+(?:[-+][A-Za-z0-9.+-]{0,40})?$")]
    private static partial Regex VersionPattern();

    /// <summary>
    /// <c>true</c> = safe to store. A bare alnerio.minor.patch, optionally followed
    /// by a semver pre-release/build suffix. <b>Deliberate whitelist</b>: anything
    /// else (control chars, markup, an oversized string) is not valid, so a buggy
    /// or hostile till can't fill the column with garbage.
    /// </summary>
    public static bool IsValidVersion(string? value) =>
        !string.IsNullOrEmpty(value) && value.Length <= MaxLength && VersionPattern().IsMatch(value);
}

/// <summary>
/// Throttles writes of the reported version to the <c>Terminal</c> ROW. A few
/// authenticated requests per terminal per minute × many terminals would
/// otherwise be a needless steady-state write load for a value that changes on
/// a release cadence, not a request cadence.
/// </summary>
/// <remarks>
/// <b>Scope / limits of this mechanism:</b> no distributed lock, no proactive
/// eviction of an idle terminal's entry. Multi-replica behaviour is
/// <i>graceful degradation</i> (each replica throttles its own writes
/// independently — a rare extra row write on a window boundary, nothing more).
/// Memory is bounded by the size of the fleet itself (one short string + one
/// <c>DateTime</c> per terminal ever seen), so no cleanup loop is needed.
/// </remarks>
public sealed class TerminalVersionThrottle
{
    /// <summary>One write per terminal per this window, at most (when the value HASN'T changed — see <see cref="ShouldRecord"/>).</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Entries are keyed by tenant and terminal and never removed, so the dictionary grows by one
    /// per terminal seen in this process.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid TenantId, Guid TerminalId), (string Version, DateTime LastRecordedUtc)> _seen = new();

    /// <summary>
    /// <c>true</c> = the caller should persist this version now. First sighting,
    /// a <i>changed</i> version, or the cooldown having expired all qualify; only
    /// an unchanged version re-reported inside the window is skipped — a version
    /// CHANGE during that window writes through immediately, so the displayed
    /// running version is never more than one request stale.
    /// </summary>
    public bool ShouldRecord(Guid tenantId, Guid terminalId, string version, DateTime nowUtc)
    {
        // Including the tenant in the key keeps terminals in different tenants from sharing
        // throttle state even if their Ids coincide.
        var key = (tenantId, terminalId);
        // Skip only when all three hold: an entry exists, the version matches exactly (ordinal,
        // case-sensitive), and less than Window has passed. Example: "1.2.0" recorded at 10:00 is
        // skipped at 10:04 and written again at 10:05.
        if (_seen.TryGetValue(key, out var entry) && entry.Version == version && nowUtc - entry.LastRecordedUtc < Window)
            return false;

        // This is not atomic with the read above. Two concurrent requests can both see no entry
        // and both return true, giving at most one extra write.
        _seen[key] = (version, nowUtc);
        return true;
    }
}
