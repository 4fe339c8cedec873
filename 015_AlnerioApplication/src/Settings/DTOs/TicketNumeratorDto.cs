using Alnerio.Domain.Settings.Enums;

namespace Alnerio.Application.Settings.DTOs;

/// <summary>
/// Read model for the admin Numerators index page. <see cref="HasIssued"/>
/// and the two <c>UsedBy*</c> counts let the FE gate delete and decide
/// whether the display mask dropdown is editable.
/// </summary>
public record TicketNumeratorDto(
    Guid Id,
    string Name,
    string? SystemKey,
    string Prefix,
    int PadWidth,
    NumeratorResetPolicy ResetPolicy,
    bool HasIssued,
    int UsedByTicketTypes,
    int UsedByDepartments,
    DateTime CreatedAt
);

/// <summary>
/// What the *next* issued number will look like, given the current row state
/// and ambient context. <paramref name="PeriodKey"/> is the raw part that gets
/// substituted for <c>{period}</c> in the display mask.
/// </summary>
public record NumeratorPreviewDto(
    int NextNumber,
    string DisplayNumber,
    string PeriodKey,
    NumeratorResetPolicy EffectiveResetPolicy
);
