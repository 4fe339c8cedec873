/*
 * Finds the action types that cannot run on a given event type by passing the injected event and
 * action descriptors to RuleActionEventFit, and turns a non-empty result into a DomainException.
 */
using System.Collections.Generic;
using Alnerio.Domain.Common;
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Services;

/// <summary>Refuses a rule whose actions cannot run on its trigger event.</summary>
public sealed class RuleActionFitCheck
{
    /// <summary>
    /// Error code that Ensure puts on the DomainException it throws, so callers can match on it.
    /// </summary>
    public const string Code = "RULE_ACTION_EVENT_UNSUPPORTED";

    private readonly IEnumerable<IEventTypeDescriptor> eventDescriptors;

    private readonly IEnumerable<IActionTypeDescriptor> actionDescriptors;

    public RuleActionFitCheck(IEnumerable<IEventTypeDescriptor> events, IEnumerable<IActionTypeDescriptor> actions)
    {
        eventDescriptors = events;
        actionDescriptors = actions;
    }

    /// <summary>
    /// Returns the misfit action types exactly as RuleActionEventFit reports them. Ensure treats an
    /// empty list as a pass.
    /// </summary>
    public List<string> MisfitActions(string eventType, IEnumerable<string> actionTypes)
    {
        return RuleActionEventFit.MisfitActions(eventDescriptors, actionDescriptors, eventType, actionTypes);
    }

    public void Ensure(string eventType, IEnumerable<string> actionTypes)
    {
        List<string> list = MisfitActions(eventType, actionTypes);
        if (list.Count != 0)
        {
            // Only the first misfit goes into the message and Details, even when several action
            // types misfit.
            throw new DomainException("RULE_ACTION_EVENT_UNSUPPORTED", $"The action '{list[0]}' cannot run on the event '{eventType}'.")
            {
                Details = new Dictionary<string, object>
                {
                    ["actionType"] = list[0],
                    ["eventType"] = eventType,
                },
            };
        }
    }
}
