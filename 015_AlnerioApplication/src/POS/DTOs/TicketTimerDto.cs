/*
 * Immutable record of one product timer: its state, start time and optional stop time, hourly
 * rate, minute-based billing settings, and an optional ContinuesTimerId.
 */
namespace Alnerio.Application.POS.DTOs;

public record TicketTimerDto(
    Guid Id,
    Guid ProductId,
    string ProductNameAr,
    string ProductNameEn,
    Guid? EntityId,
    string State,
    DateTime StartedAt,
    DateTime? StoppedAt,
    decimal RatePerHour,
    int BlockMinutes,
    int MinimumMinutes,
    int GraceMinutes,
    int? BilledMinutes,
    Guid? ContinuesTimerId,
    int? PlannedMinutes,
    string? EntityName = null);
