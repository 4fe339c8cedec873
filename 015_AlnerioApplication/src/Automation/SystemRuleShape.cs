using System.Text.Json;
using System.Text.Json.Nodes;
using Alnerio.Domain.Automation.Entities;

namespace Alnerio.Application.Automation;

/// <summary>
/// Order-insensitive structural comparison of a stored rule against a canonical
/// system-rule definition. Used by the tenant-creation seeder to decide whether an
/// existing rule already matches the canonical shape (no-op) or has been hand-edited
/// (divergence → dead-letter) — when reconciling by systemKey.
/// </summary>
public static class SystemRuleShape
{
    /// <summary>
    /// True when the supplied definition shape matches the rule's event, condition,
    /// and actions. Conditions and parameters compare as canonical JSON (minified,
    /// keys sorted); actions compare as an ordered sequence by SortOrder. Otherwise
    /// false (hand-edited rule).
    /// </summary>
    public static bool Matches(
        string eventType,
        string? conditionsJson,
        IEnumerable<RuleAction> actions,
        string expectedEventType,
        string? expectedConditionsJson,
        params IEnumerable<ActionShape> expectedActions)
    {
        // Ordinal comparison, so a stored event type that differs only in case counts as
        // hand-edited.
        if (!string.Equals(eventType, expectedEventType, StringComparison.Ordinal))
            return false;
        if (Canonical(conditionsJson) != Canonical(expectedConditionsJson))
            return false;

        // Actions are sorted by SortOrder before comparing. Duplicate or extra actions change the
        // sequence length and fail the match.
        var actual = actions.OrderBy(a => a.SortOrder)
            .Select(a => new ActionShape(a.ActionType, Canonical(a.ParametersJson), a.SortOrder, a.ExecutionMode))
            .ToList();
        var expected = expectedActions.OrderBy(a => a.SortOrder)
            .Select(a => a with { ParametersJson = Canonical(a.ParametersJson) })
            .ToList();

        // Record equality compares all four fields. ExecutionMode compares as exact strings, while
        // parameters compare in canonical JSON form.
        return actual.SequenceEqual(expected);
    }

    /// <summary>Minified JSON with keys sorted (ordinal) at every level.
    /// Null/empty → empty string. JSON null → "null". Unparseable → Trim-only.</summary>
    public static string Canonical(string? json)
    {
        // Null, empty and whitespace all collapse to the same value, so a missing condition
        // matches an empty one.
        if (string.IsNullOrWhiteSpace(json)) return string.Empty;
        try
        {
            var node = JsonNode.Parse(json);
            return node is null
                ? "null"
                : Sort(node).ToJsonString(new JsonSerializerOptions { WriteIndented = false });
        }
        catch (JsonException)
        {
            // Invalid JSON falls back to a trimmed raw-text compare. It never throws.
            return json.Trim();
        }
    }

    /// <summary>
    /// Builds new nodes because a JsonNode that already has a parent cannot be added to another
    /// container. Values are cloned by re-parsing.
    /// </summary>
    private static JsonNode Sort(JsonNode node) => node switch
    {
        JsonObject obj => new JsonObject(
            obj.OrderBy(p => p.Key, StringComparer.Ordinal)
               .Select(p => KeyValuePair.Create(p.Key, p.Value is null ? null : Sort(p.Value)))),
        JsonArray arr => new JsonArray(
            arr.Select(v => v is null ? null : Sort(v)).ToArray()),
        _ => JsonNode.Parse(node.ToJsonString())!,
    };

    /// <summary>The four canonical action fields. Parameters are canonicalized by the comparator.</summary>
    public sealed record ActionShape(string ActionType, string? ParametersJson, int SortOrder, string ExecutionMode);
}
