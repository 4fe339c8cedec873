namespace Alnerio.RuleEngine.Abstractions;

public static partial class RuleActionEventFit
{
    /// Action types in <paramref name="actionTypes"/> that cannot run on <paramref name="eventType"/>
    /// (an action field isn't carried by the event), in first-reference order.
    public static List<string> MisfitActions(
        IEnumerable<IEventTypeDescriptor> events,
        IEnumerable<IActionTypeDescriptor> actions,
        string eventType,
        IEnumerable<string> actionTypes)
    {
        // An unknown event type leaves evt null, and Misfit decides how that is judged.
        var evt = events.FirstOrDefault(e => e.EventType == eventType);
        // Duplicate action types keep the first descriptor, so the lookup never throws on a
        // repeated key.
        var byType = actions.GroupBy(a => a.ActionType).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // Distinct keeps first-seen order, so each misfit type appears once in reference order.
        return actionTypes.Distinct(StringComparer.Ordinal)
            .Where(t => Misfit(byType.GetValueOrDefault(t), evt) is not null)
            .ToList();
    }
}
