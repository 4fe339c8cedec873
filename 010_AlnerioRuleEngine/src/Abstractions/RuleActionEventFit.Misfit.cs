namespace Alnerio.RuleEngine.Abstractions;

public static partial class RuleActionEventFit
{
    /// <summary>
    /// Why <paramref name="action"/> cannot run on <paramref name="evt"/>, or null when it can.
    /// An unknown action never runs; an unknown event carries no fields. An action whose
    /// ticket states share none with the states the event emits can never find its ticket
    /// in a state it accepts.
    /// </summary>
    public static string? Misfit(IActionTypeDescriptor? action, IEventTypeDescriptor? evt)
    {
        if (action is null)
            return "The action type is unknown.";

        var fields = evt?.Fields.Select(f => f.FieldPath).ToHashSet(StringComparer.Ordinal) ?? [];
        var missing = action.RequiredFacts.FirstOrDefault(f => !fields.Contains(f));
        if (missing is not null)
            return $"The event does not carry '{missing}'.";

        if (action.RequiredTicketStates is { } required && evt?.TicketStates is { } emitted
            && !emitted.Any(required.Contains))
            return "The event never leaves the ticket in a state the action accepts.";

        return null;
    }
}
