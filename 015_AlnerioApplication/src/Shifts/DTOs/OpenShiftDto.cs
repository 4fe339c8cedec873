/*
 * Describes an open shift; JSON carries Scope as its enum name, not a number.
 */
using System.Text.Json.Serialization;
using Alnerio.Domain.Shifts;

namespace Alnerio.Application.Shifts.DTOs;

/// <summary>
/// Drawer fields are nullable; DrawerRevoked is false unless a caller passes it.
/// </summary>
public record OpenShiftDto(
    Guid ShiftId,
    Guid BranchId,
    [property: JsonConverter(typeof(JsonStringEnumConverter<ShiftScope>))]
    ShiftScope Scope,
    Guid? DrawerTerminalId,
    string? DrawerName,
    Guid UserId,
    string OpenedByName,
    Guid? OpenedOnTerminalId,
    DateTime OpenedAt,
    bool DrawerRevoked = false);
