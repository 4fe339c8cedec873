using Alnerio.Application.Automation.Commands;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Mediation;

namespace Alnerio.Application.Automation.Queries;

/// <summary>
/// "What would this rule do with these facts?" — the dry run of a rule's
/// conditions and actions against the given facts. Gated on the
/// settings:manage permission.
/// </summary>
public record SimulateRuleQuery(
    string EventType,
    string ConditionsJson,
    bool IsEnabled,
    List<CreateRuleActionDto> Actions,
    Dictionary<string, string> Facts,
    List<Guid>? DepartmentIds = null) : IRequest<RuleSimulationDto>, IRequirePermission
{
    /// <summary>
    /// Previewing a rule needs the same permission as editing automation settings, settings:manage.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";
}
