using System;
using System.Text.Json.Serialization;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Shifts;

namespace Alnerio.Application.Identity.DTOs;

/// <summary>
/// <see cref="ShiftScope"/> propagates to the cashier clients so the printer queue
/// service can decide per-branch whether a customer ticket is a separate slip, a
/// separator+bottom in a global shared counter, or a silent reset trigger.
/// </summary>
public record BranchDto(
    Guid Id,
    string Name,
    bool IsDefault,
    bool IsActive,
    [property: JsonConverter(typeof(JsonStringEnumConverter<ShiftScope>))] ShiftScope ShiftScope = default)
{
    /// <summary>
    /// Copies the entity's ShiftScope as is; the property's converter then serializes it as the
    /// enum member name rather than its number, so clients compare text values.
    /// </summary>
    public static BranchDto From(BranchEntity branch) => new(
        branch.Id, branch.Name, branch.IsDefault, branch.IsActive, branch.ShiftScope);
}
