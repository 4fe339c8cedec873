/*
 * Checks a condition tree's structure before it is evaluated, and ConditionEvaluator calls it
 * first so that any tree failing here evaluates to null. The string overload limits size and
 * parses the text, then both overloads run the recursive Check with the same limits the evaluator
 * uses: depth 32 and a shared budget of 1024 nodes. Each node must be an object with no duplicate
 * property names and a known "type". Leaves must carry well-typed field, operator and value
 * properties for their operator.
 */
using System.Globalization;
using System.Text.Json;

namespace Alnerio.RuleEngine.Conditions;

public static class ConditionValidation
{
    public static bool IsValid(string? json)
    {
        // Blank input or input longer than 65,536 characters is rejected before parsing.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 65_536)
            return false;
        try
        {
            using var document = JsonDocument.Parse(json);
            return IsValid(document.RootElement);
        }
        catch (JsonException)
        {
            // Malformed JSON counts as invalid rather than throwing.
            return false;
        }
    }

    public static bool IsValid(JsonElement node)
    {
        // Each call starts a fresh budget of 1024 nodes, decremented once per visited node.
        var remaining = 1024;
        return Check(node, 0, ref remaining);
    }

    private static bool Check(JsonElement node, int depth, ref int remaining)
    {
        if (depth > 32 || --remaining < 0 || node.ValueKind != JsonValueKind.Object)
            return false;
        // Duplicate keys are rejected so that no property has two competing values.
        var properties = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in node.EnumerateObject())
            if (!properties.Add(property.Name))
                return false;
        if (!Text(node, "type", out var type))
            return false;
        if (type == "true") return true;
        if (type == "not")
            return node.TryGetProperty("child", out var child) && Check(child, depth + 1, ref remaining);
        if (type is "and" or "or")
        {
            if (!node.TryGetProperty("children", out var children) ||
                children.ValueKind != JsonValueKind.Array)
                return false;
            foreach (var child in children.EnumerateArray())
                if (!Check(child, depth + 1, ref remaining))
                    return false;
            return true;
        }
        if (type is not ("compare" or "ticketStatus"))
            return false;

        if (!Text(node, type == "compare" ? "field" : "groupCode", out _))
            return false;
        string op;
        // A "ticketStatus" node without "operator" defaults to "eq", as in the evaluator. An
        // operator that is present but not a non-blank string is invalid.
        if (type == "ticketStatus" && !node.TryGetProperty("operator", out _))
            op = "eq";
        else if (!Text(node, "operator", out op))
            return false;
        // "none" needs no value.
        if (type == "ticketStatus" && op == "none")
            return true;
        if (!node.TryGetProperty("value", out var value))
            return false;
        // For "ticketStatus", "eq"/"neq" need a string value and "in" needs an array of strings.
        // Any other operator is invalid.
        if (type == "ticketStatus")
            return op is "eq" or "neq" ? value.ValueKind == JsonValueKind.String :
                op == "in" && value.ValueKind == JsonValueKind.Array &&
                ArrayOf(value, e => e.ValueKind == JsonValueKind.String);
        // Ordering operators accept a decimal-sized number or an invariant-parsable numeric
        // string: "12.5" passes, while "abc" and 1e400 fail. Unknown operators are invalid.
        return op switch
        {
            "eq" or "neq" => Scalar(value),
            "contains" => value.ValueKind == JsonValueKind.String,
            "in" or "containsAny" or "containsAll" or "containsNone" => ArrayOf(value, Scalar),
            "gt" or "lt" or "gte" or "lte" => value.ValueKind == JsonValueKind.Number
                ? value.TryGetDecimal(out _)
                : value.ValueKind == JsonValueKind.String &&
                    decimal.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out _),
            _ => false
        };
    }

    private static bool Text(JsonElement node, string key, out string text)
    {
        text = "";
        if (!node.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.String)
            return false;
        text = value.GetString() ?? "";
        // Whitespace-only text counts as missing.
        return !string.IsNullOrWhiteSpace(text);
    }

    private static bool Scalar(JsonElement value) =>
        value.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False;

    /// <summary>
    /// Arrays are capped at 1024 items, and an empty array passes.
    /// </summary>
    private static bool ArrayOf(JsonElement value, Func<JsonElement, bool> predicate) =>
        value.ValueKind == JsonValueKind.Array &&
        value.GetArrayLength() <= 1_024 &&
        value.EnumerateArray().All(predicate);
}
