using System;
using System.Text.Json.Serialization;

namespace Alnerio.Application.Settings.Behaviour;

/// <summary>
/// Business-day settings as served to clients, including a current pending change (if any).
/// </summary>
/// <remarks>
/// <para>
/// <c>PendingFromDate</c> is the ISO <c>YYYY-MM-DD</c> date the pending change takes effect on.
/// </para>
/// <para>
/// <c>Today</c> is the ISO <c>YYYY-MM-DD</c> business date <i>right now</i>.
/// </para>
/// </remarks>
public record BusinessDaySettingsDto(
    int CutoffMinutes,
    string TimeZoneId,
    int? PendingCutoffMinutes,
    string? PendingTimeZoneId,
    DateTime? PendingFromUtc,
    string? PendingFromDate,
    string? Today,
    string Version = "");
