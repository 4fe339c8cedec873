using FluentValidation;
using Alnerio.RuleEngine;
using Alnerio.RuleEngine.Conditions;

namespace Alnerio.Application.Automation.Commands;

/// <summary>
/// Validates a create request before the handler runs; every failure carries a message and, for the
/// engine-specific checks, a stable error code.
/// </summary>
public class CreateRuleCommandValidator : AbstractValidator<CreateRuleCommand>
{
    public CreateRuleCommandValidator()
    {
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);

        // A rule filed under an event ticket_state_changed_to_x will never fire: the engine
        // publishes every transition under one key. Only the defaults carry those keys.
        RuleFor(x => x.EventType).NotEmpty().MaximumLength(100)
            .Must(e => e == null || RuleEventTypes.All.Contains(e))
            .WithMessage("EventType must be one of the rule events.")
            .WithErrorCode("RULE_EVENT_TYPE_INVALID");

        // The null-forgiving operator only silences the compiler; NotEmpty already reports a blank
        // tree, but Must still runs on it.
        RuleFor(x => x.ConditionsJson).NotEmpty().Must(ConditionValidation.IsValid!)
            .WithMessage("Conditions must be a valid, bounded condition tree.")
            .WithErrorCode("RULE_CONDITIONS_INVALID");

        // An empty action list is rejected outright, so RuleForEach below never sees a rule with
        // nothing to do.
        RuleFor(x => x.Actions).NotEmpty().WithMessage("At least one action is required.");

        RuleForEach(x => x.Actions).ChildRules(action =>
        {
            action.RuleFor(a => a.ActionType).NotEmpty().MaximumLength(100)
                .Must(t => ActionTypes.Registered.Contains(t!))
                .WithMessage("ActionType must be an action the rule engine can run.")
                .WithErrorCode("RULE_ACTION_TYPE_INVALID");

            // Checked here rather than left to the handler, so a bad action never reaches the DB.
            action.RuleFor(a => a.ParametersJson).NotEmpty();
            // Only ChangeTicketState parameters are parsed here; other action types pass this rule
            // whatever their JSON holds.
            action.RuleFor(a => a.ParametersJson)
                .Must((a, json) => a.ActionType != ActionTypes.ChangeTicketState ||
                                   Actions.ChangeTicketStateParameters.TryRead(json, out _))
                .WithMessage("ChangeTicketState needs a status group and a status.")
                .WithErrorCode("RULE_ACTION_STATUS_INVALID");

            // A blank value would fall through to the column default; say what is wrong instead,
            // and before the stock-mode rule below reads it.
            action.RuleFor(a => a.ExecutionMode).NotEmpty()
                .Must(m => m == ExecutionModes.Transactional || m == ExecutionModes.FireAndForget)
                .WithMessage($"ExecutionMode must be '{ExecutionModes.Transactional}' or '{ExecutionModes.FireAndForget}'.")
                .WithErrorCode("EXECUTION_MODE_INVALID");

            // A decrement that runs after the response is only as good as the luck of both queries seeing
            // the same stock. Putting it on the live path reopens the oversell it was added to prevent.
            action.RuleFor(a => a.ExecutionMode)
                .Must((a, mode) => a.ActionType != ActionTypes.DeductInventory &&
                                   a.ActionType != ActionTypes.ReverseInventory ||
                                   mode == ExecutionModes.Transactional)
                .WithMessage("Stock actions must run synchronously.")
                .WithErrorCode("RULE_STOCK_MODE_INVALID");
        });
    }
}
