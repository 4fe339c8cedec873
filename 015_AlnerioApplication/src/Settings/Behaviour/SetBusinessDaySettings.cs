/*
 * Defines the command that sets a tenant's business-day cutoff and time zone, its validator, and
 * the shared rules that build the settings DTO. The validator treats the cutoff as a minute of the
 * day and checks the zone against this server's time zone data through IsKnownZone. ToDto asks
 * TenantMetadata.EffectiveBusinessDay for the cutoff and zone in effect and computes today's
 * business date from them. When a change is pending for the future, ToDto also reports that
 * change. VersionOf stamps each DTO with a string built from every stored field.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Settings.Behaviour;

public partial record SetBusinessDaySettingsCommand(
    int CutoffMinutes,
    string TimeZoneId,
    bool ConfirmNextBusinessDay = false,
	string? ExpectedVersion = null)
    : IRequest<BusinessDaySettingsDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}

public class SetBusinessDaySettingsCommandValidator : AbstractValidator<SetBusinessDaySettingsCommand>
{
    public SetBusinessDaySettingsCommandValidator()
    {
        // 0 to 1439 covers each minute of a day, from 00:00 to 23:59; 1440 would already be the
        // next midnight.
        RuleFor(x => x.CutoffMinutes).InclusiveBetween(0, 1439)
            .WithErrorCode("SETTINGS_VALUE_OUT_OF_RANGE");
        RuleFor(x => x.TimeZoneId).NotEmpty().MaximumLength(100).Must(BusinessDaySettingsRules.IsKnownZone)
            .WithMessage("The time zone is not known on this server.")
            .WithErrorCode("BUSINESS_DAY_TIME_ZONE_INVALID");
    }
}

public static class BusinessDaySettingsRules
{
    public static bool IsKnownZone(string zoneId)
    {
        if (string.IsNullOrWhiteSpace(zoneId)) return false;
        // The lookup succeeds only if the host's time zone data knows the id, so the same id can
        // pass on one server and fail on another; other exception types still propagate.
        try { TimeZoneInfo.FindSystemTimeZoneById(zoneId); return true; }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException) { return false; }
    }

    /// <summary>Every field that can move the DTO, joined in a fixed order, so a stale
    /// version can never look fresh.</summary>
    public static string VersionOf(TenantMetadata? m) => m == null ? "none"
        : string.Join('|', m.BusinessDayCutoffMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture),
            m.BusinessTimeZoneId ?? string.Empty,
            m.PendingBusinessDayCutoffMinutes?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-",
            m.PendingBusinessTimeZoneId ?? "-",
            m.PendingBusinessDayFromUtc.HasValue
                ? DateTime.SpecifyKind(m.PendingBusinessDayFromUtc.Value, DateTimeKind.Utc).Ticks
                    .ToString(System.Globalization.CultureInfo.InvariantCulture) : "-");

    public static BusinessDaySettingsDto ToDto(TenantMetadata? m, DateTime utcNow)
    {
        var tz = m?.BusinessTimeZoneId ?? "Africa/Cairo";
        var cutoff = m?.BusinessDayCutoffMinutes ?? 0;
        var eff = TenantMetadata.EffectiveBusinessDay(tz, cutoff,
            m?.PendingBusinessTimeZoneId, m?.PendingBusinessDayCutoffMinutes, m?.PendingBusinessDayFromUtc, utcNow);
        var today = Alnerio.Domain.POS.Services.BusinessDay.DateOf(utcNow,
            Alnerio.Domain.POS.Services.BusinessDay.ResolveZone(eff.ZoneId), eff.CutoffMinutes);
        // Pending values appear only while their start is in the future and both pending fields
        // are set; otherwise the DTO carries nulls for them.
        if (m?.PendingBusinessDayFromUtc is { } from && from > utcNow
            && m.PendingBusinessDayCutoffMinutes is { } pc && m.PendingBusinessTimeZoneId is { } ptz)
        {
            // This uses the zone and cutoff in effect now, so it gives the business date that the
            // switch instant falls on under the current settings.
            var eitherSide = Alnerio.Domain.POS.Services.BusinessDay.DateOf(from,
                Alnerio.Domain.POS.Services.BusinessDay.ResolveZone(eff.ZoneId), eff.CutoffMinutes);
            return new BusinessDaySettingsDto(eff.CutoffMinutes, eff.ZoneId, pc, ptz, from,
                Iso(eitherSide), Iso(today), VersionOf(m));
        }
        return new BusinessDaySettingsDto(eff.CutoffMinutes, eff.ZoneId, null, null, null, null, Iso(today), VersionOf(m));
    }

    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
