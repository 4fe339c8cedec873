using System.Text.Json.Serialization;
using Alnerio.Domain.Settings;

namespace Alnerio.Application.Setup;

/// <summary>
/// The measured state of one POS readiness requirement at a branch.
/// </summary>
public sealed record RequirementStatusDto(
    string Key,
    [property: JsonConverter(typeof(JsonStringEnumConverter<RequirementSeverity>))] RequirementSeverity Severity,
    int Current,
    bool Satisfied);

/// <summary>
/// PosReady states whether all required requirements are met; RequiredMet counts those satisfied
/// out of RequiredTotal.
/// </summary>
public sealed record PosReadinessDto(
    bool PosReady,
    int RequiredMet,
    int RequiredTotal,
    IReadOnlyList<RequirementStatusDto> Requirements);
