/*
 * Immutable records carry kitchen display station data: station settings and text configuration,
 * routing of categories or products to stations, stations that items are routed elsewhere to, and
 * daily serving statistics.
 */
namespace Alnerio.Application.KDS.DTOs;

/// <summary>
/// AutoBumpMinutes is the only optional parameter and defaults to null when callers omit it.
/// </summary>
public record KdsStationDto(
    Guid Id, Guid BranchId, string Name, string NameAr,
    int SortOrder, bool IsActive, bool IsDefault,
    string TimingThresholds, string DisplayConfig, string AlertConfig,
    int? AutoBumpMinutes = null);

public record KdsStationRoutingDto(
    Guid Id, Guid StationId, Guid? CategoryId, Guid? ProductId);

public record KdsRoutedElsewhereDto(
    Guid? CategoryId, Guid? ProductId,
    Guid StationId, string StationName, string StationNameAr);

public record KdsStationStatsDto(
    int ServedToday, double AvgPrepSeconds, double AvgWaitSeconds);
