using System.Text.Json.Serialization;
using Alnerio.Domain.Shifts;

namespace Alnerio.Application.Shifts.DTOs;

/// <summary>
/// Represents a cash shift.
/// </summary>
public record ShiftDto(
    Guid Id,
    Guid BranchId,
    Guid? TerminalId,
    Guid UserId,
    string Status,
    DateTime OpenedAt,
    DateTime? ClosedAt,
    decimal OpeningBalance,
    decimal ExpectedCash,
    decimal? ActualCash,
    decimal? Variance,
    string? Notes,
    List<CashMovementDto> CashMovements,
    bool DrawerFiguresRedacted = false,
    bool ExpectedCashNegative = false,
    [property: JsonConverter(typeof(JsonStringEnumConverter<ShiftScope>))]
    ShiftScope Scope = ShiftScope.Branch,
    Guid? DrawerTerminalId = null,
    string? DrawerName = null);

/// <summary>
/// Represents a cash movement within a shift.
/// </summary>
public record CashMovementDto(
    Guid Id,
    Guid ShiftId,
    string Type,
    decimal Amount,
    string? Reason,
    Guid CreatedByUserId,
    DateTime CreatedAt,
    Guid? TerminalId = null);
