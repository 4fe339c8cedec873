/*
 * Summarizes one date's shifts for a branch and scope as rows, an unclaimed part and totals.
 */
using System.Text.Json.Serialization;
using Alnerio.Domain.Shifts;

namespace Alnerio.Application.Shifts.DTOs;

/// <summary>
/// Scope serializes as its enum name; IsToday is false unless a caller sets it.
/// </summary>
public record ShiftDaySummaryDto(
    DateOnly Date,
    Guid BranchId,
    [property: JsonConverter(typeof(JsonStringEnumConverter<ShiftScope>))]
    ShiftScope Scope,
    List<ShiftDaySummaryRowDto> Rows,
    ShiftDayUnclaimedDto Unclaimed,
    ShiftDayTotalsDto Totals,
    bool IsToday = false);
