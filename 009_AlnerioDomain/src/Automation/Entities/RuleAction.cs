/*
 * Holds one action of a tenant's automation rule: its action type, parameters as a JSON string,
 * sort order, execution mode and a ContinueOnError flag that defaults to true. Outside the class,
 * instances are built only through Create, which copies its arguments onto a fresh instance.
 */
using Alnerio.Domain.Automation.Aggregates;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Automation.Entities;

public class RuleAction : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid RuleId { get; private set; }
    public string ActionType { get; private set; } = string.Empty;
    public string ParametersJson { get; private set; } = "{}";
    public int SortOrder { get; private set; }
    public string ExecutionMode { get; private set; } = string.Empty;
    public bool ContinueOnError { get; private set; } = true;

    public RuleDefinition? Rule { get; private set; }

    private RuleAction() { }
    private RuleAction(Guid id) : base(id) { }

    public static RuleAction Create(Guid tenantId, Guid ruleId, string actionType, string parametersJson,
        int sortOrder, string executionMode, bool continueOnError = true, Guid? id = null)
    {
        // With an id given, the id-taking Entity constructor keeps that identifier; with none, the
        // parameterless constructor runs and Entity decides the id.
        var action = id.HasValue
            ? new RuleAction(id.Value)
            : new RuleAction();

        action.TenantId = tenantId;
        action.RuleId = ruleId;
        action.ActionType = actionType;
        action.ParametersJson = parametersJson;
        action.SortOrder = sortOrder;
        action.ExecutionMode = executionMode;
        action.ContinueOnError = continueOnError;
        return action;
    }
}
