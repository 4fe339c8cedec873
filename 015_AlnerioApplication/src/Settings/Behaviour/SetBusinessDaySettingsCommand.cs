using System.Globalization;

using Microsoft.EntityFrameworkCore;

using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.POS.Services;
using Alnerio.Mediation;

namespace Alnerio.Application.Settings.Behaviour;

/// <summary>
/// Set the shop's calendar day. This is a calendar-time setting (the zone and the
/// trading-day cutoff), not a behaviour switch — the behavioural settings are <see cref="ShopBehaviour"/>. It is
/// deliberately a separate command.
/// </summary>
/// <param name="TimeZoneId">IANA zone id ("Europe/Dublin"); must resolve on the host (CASHIER_0048).</param>
/// <param name="CutoffMinutes">Minutes past local midnight when a trading day begins.</param>
/// <param name="ConfirmNextBusinessDay">Confirm the pending-apply dialogue ("Apply from Saturday") and
/// continue. Without it a change that would move today to another business day is refused; with it
/// the change is staged and applied from the next business day — because applying it now would
/// reassign today's sales to another day (§4, §8).</param>
/// <param name="ExpectedVersion">Optimistic concurrency for the Day settings screen: the
/// version token the admin was looking at. When another admin saved since, the save is refused
/// with code BUSINESS_DAY_STALE and Details carries the CURRENT settings so the screen shows what
/// happened before asking again (CASHIER_0081). Optional; null skips the check.</param>
public sealed partial record SetBusinessDaySettingsCommand;

public class SetBusinessDaySettingsCommandHandler
    : IRequestHandler<SetBusinessDaySettingsCommand, BusinessDaySettingsDto>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly TimeProvider _clock;

    public SetBusinessDaySettingsCommandHandler(ITenantDbContext db, ICurrentTenantService tenant, TimeProvider clock)
    {
        _db = db;
        _tenant = tenant;
        _clock = clock;
    }

    public async Task<BusinessDaySettingsDto> Handle(SetBusinessDaySettingsCommand request, CancellationToken ct)
    {
        var now = _clock.GetUtcNow().UtcDateTime;

        // Start a transaction only when none is open. Inside a caller's transaction, tx is null
        // and the caller commits or rolls back.
        await using var tx = _db.Database.CurrentTransaction is null
            ? await _db.Database.BeginTransactionAsync(ct)
            : null;

        // §4/§8: a zone or cutoff change may not move TODAY's boundary. Applying it now would
        // reassign sales already recorded to another business day; the cutoff gets the same
        // protection as the zone. So when the change would shift today, it is stored as a
        // STAGED change and applied from the next business day (the stored zone and cutoff
        // stay until then).
        // A no-op UPDATE of the row takes its lock inside the transaction, so two admins saving
        // at once are serialised; the version check then runs on the freshly reloaded row.
        await _db.TenantMetadata
            .Where(x => x.TenantId == _tenant.TenantId)
            .ExecuteUpdateAsync(u => u.SetProperty(x => x.BusinessDayCutoffMinutes, x => x.BusinessDayCutoffMinutes), ct);

        // The lookup can return the instance already tracked by this context, which may predate
        // the lock taken above.
        var metadata = await _db.TenantMetadata.FirstOrDefaultAsync(x => x.TenantId == _tenant.TenantId, ct);
        if (metadata is null)
            throw new NotFoundException(nameof(TenantMetadata), _tenant.TenantId);

        // Reloading makes the version check and the staging decision use the row as it stands
        // under the lock, not a copy read earlier in this context.
        await _db.Entry(metadata).ReloadAsync(ct); // pick up the latest saved state

        // A null ExpectedVersion skips the check. Otherwise, a mismatch refuses the save before
        // anything is written.
        if (request.ExpectedVersion is not null && request.ExpectedVersion != BusinessDaySettingsRules.VersionOf(metadata))
        {
            throw new ConflictException(
                "BUSINESS_DAY_STALE",
                "Another admin changed the end of the business day since this screen read it.")
            {
                Details = new { Current = BusinessDaySettingsRules.ToDto(metadata, now) },
            };
        }

        // This resolves which zone and cutoff are in force at now. A staged change whose start has
        // passed counts as the current setting.
        var (timeZoneId, cutoffMinutes) = TenantMetadata.EffectiveBusinessDay(
            metadata.BusinessTimeZoneId, metadata.BusinessDayCutoffMinutes,
            metadata.PendingBusinessTimeZoneId, metadata.PendingBusinessDayCutoffMinutes,
            metadata.PendingBusinessDayFromUtc, now);

        // Apply any due staged change first (so this save's decision sees the true state).
        metadata.BusinessTimeZoneId = timeZoneId;
        metadata.BusinessDayCutoffMinutes = cutoffMinutes;
        // Any staged change is cleared here, due or not. The outcome of this save replaces a
        // change staged earlier that has not started yet.
        ClearPending(metadata);

        // A request equal to the effective settings changes nothing more. Any staged change is
        // still dropped by the clearing above.
        if (timeZoneId != request.TimeZoneId || cutoffMinutes != request.CutoffMinutes)
        {
            var current = new BusinessCalendar(BusinessDay.ResolveZone(timeZoneId), cutoffMinutes);
            var proposed = new BusinessCalendar(BusinessDay.ResolveZone(request.TimeZoneId), request.CutoffMinutes);
            // Both calendars date the same instant. For example, moving the cutoff from 240 to 360
            // minutes at 05:00 local: the current calendar says today, while the proposed one
            // still says yesterday, so the change is staged.
            var today = current.DateOf(now);
            if (proposed.DateOf(now) == today)
            {
                // The change keeps today's day — apply now.
                metadata.BusinessTimeZoneId = request.TimeZoneId;
                metadata.BusinessDayCutoffMinutes = request.CutoffMinutes;
            }
            else
            {
                // It would move today: stage it to start at the next day boundary.
                var fromUtc = current.StartUtc(today.AddDays(1));
                if (!request.ConfirmNextBusinessDay)
                {
                    // The refusal comes before SaveChangesAsync, so nothing from this call is
                    // saved. Details tell the screen which date and instant to offer in the
                    // confirmation.
                    throw new DomainException(
                        "BUSINESS_DAY_CHANGE_NEXT_DAY",
                        "Applied now, this change would move today's sales to another business day. "
                        + "Confirm to apply it from the next business day.")
                    {
                        Details = new { AppliesFromLocalDate = today.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), AppliesFromUtc = fromUtc },
                    };
                }

                metadata.PendingBusinessTimeZoneId = request.TimeZoneId;
                metadata.PendingBusinessDayCutoffMinutes = request.CutoffMinutes;
                metadata.PendingBusinessDayFromUtc = fromUtc;
            }
        }

        // The applied staged change and any new value or staged change are written together. They
        // are committed only when this handler opened the transaction.
        await _db.SaveChangesAsync(ct);
        if (tx is not null)
            await tx.CommitAsync(ct);

        // The response carries the CURRENT effective day settings (after any due staged change).
        return BusinessDaySettingsRules.ToDto(metadata, now);
    }

    private static void ClearPending(TenantMetadata m)
    {
        m.PendingBusinessTimeZoneId = null;
        m.PendingBusinessDayCutoffMinutes = null;
        m.PendingBusinessDayFromUtc = null;
    }
}
