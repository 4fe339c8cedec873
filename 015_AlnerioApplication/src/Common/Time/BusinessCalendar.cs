using System.Globalization;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.POS.Services;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Common.Time;

/// <summary>
/// One tenant's day grid as a value: zone + cutoff + clock. Build it once
/// (<see cref="LoadAsync"/> applies the pending-day-change rule) and every
/// operation asks it instead of threading (zone, cutoff[, clock]) triples
/// through parameters. <see cref="BusinessDay"/> keeps the pure math;
/// this is the object that owns it.
/// </summary>
public sealed record BusinessCalendar(TimeZoneInfo Zone, int CutoffMinutes)
{
    /// <summary>UTC calendar with no day cutoff.</summary>
    public static readonly BusinessCalendar Utc = new(TimeZoneInfo.Utc, 0);

    /// <summary>
    /// "Now" source for reads that need a start-of-day or a wall-clock
    /// hour; tests can supply a fake clock through <c>with { Clock = ... }</c>.
    /// </summary>
    public System.TimeProvider Clock { get; init; } = System.TimeProvider.System;
    /// <summary>
    /// Every "now" goes through Clock, so swapping it moves today, month start and expiry counts
    /// together.
    /// </summary>
    public DateTime UtcNow() => Clock.GetUtcNow().UtcDateTime;
    public DateOnly Today() => DateOf(UtcNow());

    /// <summary>Today's business day as an invariant yyyy-MM-dd stamp.</summary>
    public string TodayStamp()
        => Today().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>First day of the current business month.</summary>
    public DateOnly MonthStart()
    {
        // Month start follows the business day, so just before the cutoff on the 1st it can still
        // be the previous month.
        var t = Today();
        return new DateOnly(t.Year, t.Month, 1);
    }

    /// <summary>
    /// IANA id of the calendar's zone. Windows ids are translated; anything
    /// that cannot be translated falls back to UTC.
    /// </summary>
    public string IanaZoneId()
    {
        // Compared by id, so any calendar built on the UTC zone yields "UTC" whatever path created
        // it.
        if (Zone.Id == TimeZoneInfo.Utc.Id) return "UTC";
        if (Zone.HasIanaId) return Zone.Id;
        // Windows ids without an IANA mapping fall back to "UTC" rather than throwing.
        return TimeZoneInfo.TryConvertWindowsIdToIanaId(Zone.Id, out var iana)
            ? iana : "UTC";
    }

    /// <summary>Business day for a UTC instant.</summary>
    public DateOnly DateOf(DateTime utc) => BusinessDay.DateOf(utc, Zone, CutoffMinutes);
    /// <summary>Local time-of-day for a UTC instant (comfort checks, reports).</summary>
    public int LocalHourOf(DateTime utc) => BusinessDay.ToLocal(utc, Zone).Hour;
    /// <summary>UTC instant a business day starts at.</summary>
    public DateTime StartUtc(DateOnly date) => BusinessDay.StartUtc(date, Zone, CutoffMinutes);
    /// <summary>UTC half-open range covering whole business days from..to inclusive.</summary>
    public (DateTime FromUtc, DateTime ToUtc) RangeUtc(DateOnly from, DateOnly to)
        => (StartUtc(from), StartUtc(to.AddDays(1)));
    /// <summary>Nullable range for optional report filters.</summary>
    public (DateTime? FromUtc, DateTime? ToUtc) RangeUtc(DateOnly? from, DateOnly? to)
        => (from is null ? null : StartUtc(from.Value),
            to is null ? null : StartUtc(to.Value.AddDays(1)));

    /// <summary>Days from today until an expiry, in business days.</summary>
    public int DaysUntil(DateTime expiryDate) => DaysUntil(expiryDate, Today());

    /// <summary>Overload for callers that already know today's business day.</summary>
    public static int DaysUntil(DateTime expiryDate, DateOnly today)
        => DateOnly.FromDateTime(expiryDate).DayNumber - today.DayNumber;

    /// <summary>Expired as of the business day: DaysUntil &lt;= 0.</summary>
    public static bool IsExpired(DateTime? expiryDate, DateOnly today)
        => expiryDate.HasValue && DaysUntil(expiryDate.Value, today) <= 0;

    /// <summary>
    /// The tenant's EFFECTIVE calendar right now (applies a due scheduled
    /// change — the one decision that doesn't belong to the pure value).
    /// </summary>
    public static async Task<BusinessCalendar> LoadAsync(
        ITenantDbContext db, Guid tenantId, System.TimeProvider clock, CancellationToken ct)
    {
        // The same clock is used to pick the effective settings and is kept as the calendar's
        // Clock, so a fake clock drives both.
        var (zone, cutoff)
            = await EffectiveSettingsAsync(db, tenantId, clock.GetUtcNow().UtcDateTime, ct);
        return new(BusinessDay.ResolveZone(zone), cutoff) { Clock = clock };
    }

    /// <summary>
    /// The single place the stored schedule becomes an effective
    /// (zone, cutoff) at the given instant: a pending change applies once it
    /// is due. Tenants without stored metadata get Africa/Cairo with no cutoff.
    /// </summary>
    public static async Task<(string Zone, int Cutoff)> EffectiveSettingsAsync(
        ITenantDbContext db, Guid tenantId, DateTime utcNow, CancellationToken ct)
    {
        // Only the five schedule fields are projected and nothing is tracked; a tenant with
        // several rows uses whichever comes first.
        var m = await db.TenantMetadata.AsNoTracking()
            .Where(m => m.TenantId == tenantId)
            .Select(m => new
            {
                m.BusinessTimeZoneId,
                m.BusinessDayCutoffMinutes,
                m.PendingBusinessTimeZoneId,
                m.PendingBusinessDayCutoffMinutes,
                m.PendingBusinessDayFromUtc,
            })
            .FirstOrDefaultAsync(ct);
        // The pending zone and cutoff replace the current ones once PendingBusinessDayFromUtc is
        // due at utcNow.
        return m is null
            ? ("Africa/Cairo", 0)
            : Alnerio.Domain.Identity.Entities.TenantMetadata.EffectiveBusinessDay(
                m.BusinessTimeZoneId, m.BusinessDayCutoffMinutes,
                m.PendingBusinessTimeZoneId, m.PendingBusinessDayCutoffMinutes,
                m.PendingBusinessDayFromUtc, utcNow);
    }
}

/// <summary>Tenant-scoped effective business day per request; same instance is reused by the request's handlers.</summary>
public sealed class BusinessCalendarProvider : IBusinessCalendarProvider
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly TimeProvider _clock;
    private BusinessCalendar? _cached;

    public BusinessCalendarProvider(
        ITenantDbContext db, ICurrentTenantService tenant, TimeProvider clock)
        => (_db, _tenant, _clock) = (db, tenant, clock);

    /// <summary>
    /// Loads once per provider instance; later calls reuse the cached calendar even if a scheduled
    /// change falls due meanwhile. Two concurrent first calls can each load.
    /// </summary>
    public async Task<BusinessCalendar> GetAsync(CancellationToken ct)
        => _cached ??= await BusinessCalendar.LoadAsync(_db, _tenant.TenantId, _clock, ct);
}
