namespace Alnerio.RuleEngine.Engine;

/// <summary>
/// Static helper for the per-rule department-scope gate. Rules with an
/// empty scope match every event; rules with a non-empty scope only
/// match events whose <c>ticket.departmentId</c> payload key appears
/// in that scope.
/// </summary>
public static class RuleDepartmentFilter
{
    /// <summary>The payload key the gate reads.</summary>
    public const string DepartmentField = "ticket.departmentId";

    /// <summary>
    /// Decides whether a rule's department scope matches an event's
    /// payload. Empty scope → always true (applies everywhere).
    /// Non-empty → reads <c>ticket.departmentId</c> from the payload as
    /// a Guid (or a string holding one) and checks it against the scope.
    /// Returns false when the rule is scoped but the field is missing,
    /// null, unparseable, or names a department the rule doesn't cover.
    /// </summary>
    /// <param name="scope">The rule's department scope — null/empty means global.</param>
    /// <param name="properties">Payload-properties dictionary the evaluator passes through.</param>
    public static bool Matches(
        IReadOnlySet<Guid>? scope,
        IReadOnlyDictionary<string, object?> properties)
    {
        // An unscoped rule matches regardless of what the payload holds.
        if (scope is null || scope.Count == 0) return true;
        // A scoped rule never matches an event without a department, including one whose value is
        // null.
        if (!properties.TryGetValue(DepartmentField, out var value) || value is null) return false;
        // Only a boxed Guid or a string that Guid.TryParse accepts is read. Any other runtime
        // type, such as a JsonElement, yields null and the rule does not match.
        var eventDept = value switch
        {
            Guid g => (Guid?)g,
            string s when Guid.TryParse(s, out var g) => g,
            _ => null,
        };
        return eventDept.HasValue && scope.Contains(eventDept.Value);
    }
}
