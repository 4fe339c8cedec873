namespace Alnerio.Domain.Identity.Entities;

/// <summary>
/// Singleton row inside each tenant's database — tenant-wide settings duplicated locally for
/// independence from the platform DB.
/// </summary>
public class TenantMetadata
{
    /// <summary>
    /// Capacity of the stored back-fill bookkeeping, in characters — see
    /// <see cref="AppliedBackfills"/>.
    /// </summary>
    public const int AppliedBackfillsMaxLength = 2000;

    public Guid TenantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string BaseCurrency { get; set; } = "EGP";
    public string DefaultLanguage { get; set; } = "ar-EG";
    public int BusinessDayCutoffMinutes { get; set; }

    /// <summary>
    /// The day cutoff that replaces <see cref="BusinessDayCutoffMinutes"/> from
    /// <see cref="PendingBusinessDayFromUtc"/> on.
    /// </summary>
    public int? PendingBusinessDayCutoffMinutes { get; set; }

    /// <summary>
    /// The time zone the PENDING cutoff is declared in — not the one the outgoing cutoff used.
    /// </summary>
    public string? PendingBusinessTimeZoneId { get; set; }

    public DateTime? PendingBusinessDayFromUtc { get; set; }

    /// <summary>
    /// Pure function of its arguments and utcNow, so it can be tested without the entity. A blank
    /// outgoing zone falls back to "Africa/Cairo".
    /// </summary>
    public static (string ZoneId, int CutoffMinutes) EffectiveBusinessDay(
        string? zoneId, int cutoffMinutes,
        string? pendingZoneId, int? pendingCutoffMinutes, DateTime? pendingFromUtc,
        DateTime utcNow)
    {
        var zone = string.IsNullOrWhiteSpace(zoneId) ? "Africa/Cairo" : zoneId!;
        // The pending pair applies only when all three pending values are present and utcNow has
        // reached pendingFromUtc (inclusive); if any is missing the current zone and cutoff stay
        // in force. E.g. from 02:00 UTC, at 02:00 the pending cutoff is used, at 01:59 the old
        // one.
        return pendingFromUtc is { } from && utcNow >= from
               && pendingCutoffMinutes is { } pending
               && !string.IsNullOrWhiteSpace(pendingZoneId)
            ? (pendingZoneId!, pending)
            : (zone, cutoffMinutes);
    }
    public bool RequireShiftForSales { get; set; } = true;
    public string? TrialAnchor { get; set; }

    /// <summary>
    /// The IANA time zone of the restaurant's local business day (e.g. "Africa/Cairo"). The
    /// diary's "today" and each ticket's open-or-closed question both mean the day stated in
    /// THIS zone — never the midnight of whatever server happens to run the database, nor UTC.
    /// </summary>
    public string BusinessTimeZoneId { get; set; } = "Africa/Cairo";

    // ── Applied back-fill keys ──────────────────────────────────
    // One string holds every finished pass as a newline-separated key, and every unfinished
    // pass as a "key@position" line.

    /// <summary>
    /// The applied back-fill bookkeeping, or <see langword="null"/> on a database that has
    /// never recorded a pass: newline-separated keys of completed passes, plus one
    /// "key@position" line per pass that has started but not finished.
    /// </summary>
    public string? AppliedBackfills { get; set; }

    /// <summary>
    /// Ordinal whole-line match, so "k1" does not match "k10" or a progress line "k1@40".
    /// </summary>
    public bool HasAppliedBackfill(string key)
        => !string.IsNullOrEmpty(AppliedBackfills)
           && Lines().Contains(key, StringComparer.Ordinal);

    /// <summary>
    /// Records a pass that repaired its database.
    ///
    /// Returns whether anything was written. Throws when the list is full, so the caller's
    /// transaction rolls back rather than leaving a pass that ran with no record of it.
    /// </summary>
    public bool MarkBackfillApplied(string key)
    {
        // A key containing '\n' would split into two lines and record passes that never ran.
        if (string.IsNullOrWhiteSpace(key) || key.Contains('\n'))
            throw new ArgumentException("A back-fill key is one non-empty line.", nameof(key));

        // Duplicates are a no-op returning false, so re-running a finished pass is idempotent.
        if (HasAppliedBackfill(key)) return false;

        // E.g. existing "a\nb" plus "c" gives "a\nb\nc" (5 characters); the length check counts
        // separators too.
        var updated = string.IsNullOrEmpty(AppliedBackfills) ? key : AppliedBackfills + "\n" + key;
        if (updated.Length > AppliedBackfillsMaxLength)
            throw new InvalidOperationException("The applied back-fills list is full.");
        AppliedBackfills = updated;
        return true;
    }

    /// <summary>Whether a bookkeeping line is the in-flight record of the pass <paramref name="key"/>.</summary>
    private static bool IsProgressLine(string line, string key)
        => line.StartsWith(key + "@", StringComparison.Ordinal);

    // ── Back-fill progress ──────────────────────────────────────
    // An in-flight record lives in the SAME bookkeeping string as a completed key — one
    // storage, not two. A key may not contain '@', so a record cannot be mistaken for a key.

    /// <summary>How far an unfinished pass had read, or <see langword="null"/> if it never started.</summary>
    public long? BackfillProgress(string key)
    {
        // Takes the first "key@" line; a position that does not parse as long reads as null, the
        // same as never started.
        var prefix = key + "@";
        var line = Lines().FirstOrDefault(l => l.StartsWith(prefix, StringComparison.Ordinal));
        return line is not null && long.TryParse(line.AsSpan(prefix.Length), out var position)
            ? position
            : null;
    }

    /// <summary>Records how far a pass had read — in the same bookkeeping as its finished keys.</summary>
    public void RecordBackfillProgress(string key, long position)
    {
        // '@' is rejected here so a key cannot look like another key's progress line.
        if (string.IsNullOrWhiteSpace(key) || key.Contains('\n') || key.Contains('@'))
            throw new ArgumentException("A back-fill key is one non-empty line without '@'.", nameof(key));

        // ONE line per pass, replaced rather than appended, so the record does not grow
        // past the column's capacity.
        var updated = string.Join('\n',
            Lines().Where(l => !IsProgressLine(l, key)).Append($"{key}@{position}"));
        // Only reached after the old line for this key is removed, so updating progress never
        // grows the string unless the position gains digits.
        if (updated.Length > AppliedBackfillsMaxLength)
            throw new InvalidOperationException("The applied back-fills list is full.");
        AppliedBackfills = updated;
    }

    /// <summary>Forgets an unfinished pass — called once it completes, so the next deployment doesn't resume.</summary>
    public void ClearBackfillProgress(string key)
    {
        // Completed keys are kept; if nothing remains the column goes back to null rather than an
        // empty string.
        var kept = Lines().Where(l => !IsProgressLine(l, key)).ToList();
        AppliedBackfills = kept.Count == 0 ? null : string.Join('\n', kept);
    }

    /// <summary>
    /// Empty entries are dropped, so stray blank lines from a hand edit never count as keys.
    /// </summary>
    private IEnumerable<string> Lines()
        => string.IsNullOrEmpty(AppliedBackfills)
            ? Array.Empty<string>()
            : AppliedBackfills.Split('\n', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// The moment the CURRENT issuance regime began for this tenant — null until a regime starts.
    /// </summary>
    public DateTime? ReceiptIssuanceSince { get; set; }

    public DateTime CreatedAt { get; set; }

    public TenantMetadata() { }

    public static TenantMetadata Create(Guid tenantId, string name = "", string baseCurrency = "EGP", string defaultLanguage = "ar-EG")
        => new()
        {
            TenantId = tenantId,
            Name = name,
            BaseCurrency = baseCurrency,
            DefaultLanguage = defaultLanguage,
            CreatedAt = DateTime.UtcNow
        };
}
