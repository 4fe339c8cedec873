using System;
using System.Collections.Generic;
namespace Alnerio.Application.Identity.DTOs;

/// <summary>
/// הודעת DTO: סטטיסטיקת Dashboard יומית כוללת סכומים ומשמרת פעילה.
/// </summary>
public record DashboardStatsDto(
    decimal TodaySales,
    int TodayTicketCount,
    decimal AverageTicketValue,
    int OpenTicketCount,
    bool HasActiveShift,
    Guid? ActiveShiftId,
    DateTime? ShiftOpenedAt,
    decimal ShiftCashBalance,
    List<RecentActivityDto> RecentActivity);

/// <summary>
/// הודעת DTO: פעילות אחרונה במערכת.
/// </summary>
public record RecentActivityDto(string Type, string Description, DateTime Timestamp);
