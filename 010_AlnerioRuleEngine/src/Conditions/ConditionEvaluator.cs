/*
 * Evaluates a JSON condition tree against an event payload keyed by field name and returns true,
 * false or null for "unknown". EvaluateOutcome first checks the tree with
 * ConditionValidation.IsValid, then walks it recursively through EvaluateCore, which passes a
 * depth and a shared node budget down to the group and "not" nodes. "compare" leaves read a
 * payload field, and "ticketStatus" leaves read the "ticketStatus.<groupCode>" key. Group results
 * are combined with three-valued logic. Exceeded limits and failed number conversions throw, and
 * EvaluateOutcome turns those exceptions into null, while Evaluate treats null as no match.
 */
using System.Collections;
using System.Globalization;
using System.Text.Json;

namespace Alnerio.RuleEngine.Conditions;

public static class ConditionEvaluator
{
    /// <summary>
    /// Prefix for the payload key of a ticket-status group: with groupCode "sla" the status is read
    /// from "ticketStatus.sla".
    /// </summary>
    public const string TicketStatusKeyPrefix = "ticketStatus.";
    /// <summary>
    /// A status equal to this value means the ticket has no status in that group, which only the
    /// "none" operator can match.
    /// </summary>
    public const string TicketStatusNoValue = "";

    /// <summary>
    /// Both false and null (unknown) come back as false.
    /// </summary>
    public static bool Evaluate(JsonElement condition, IReadOnlyDictionary<string, object> payload)
    {
        return EvaluateOutcome(condition, payload) == true;
    }

    /// <summary>
    /// Null means the tree failed validation, a needed field or property is absent, or evaluation
    /// threw one of the exceptions caught below.
    /// </summary>
    public static bool? EvaluateOutcome(JsonElement condition, IReadOnlyDictionary<string, object> payload)
    {
        if (!ConditionValidation.IsValid(condition))
            return null;

        // One budget of 1024 node visits is shared by the whole tree and decremented on each
        // EvaluateCore call, so wide trees are bounded as well as deep ones.
        var remaining = 1024;
        // InvalidOperationException comes from the limit check, FormatException from decimal
        // conversion (including JsonElement.GetDecimal on out-of-range numbers), and
        // OverflowException from casting a NaN or out-of-range double to decimal.
        try
        {
            return EvaluateCore(condition, payload, 0, ref remaining);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
        catch (FormatException)
        {
            return null;
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    private static bool? EvaluateCore(
        JsonElement condition,
        IReadOnlyDictionary<string, object> payload,
        int depth,
        ref int remaining)
    {
        // Running past the limits throws instead of returning null, so the whole evaluation is
        // abandoned rather than one subtree being treated as unknown.
        if (depth > 32 || --remaining < 0)
            throw new InvalidOperationException("Condition evaluation limit exceeded.");

        if (condition.ValueKind != JsonValueKind.Object)
            return null;

        // A missing or null "type" becomes "", which falls to the default arm and yields null.
        var type = condition.TryGetProperty("type", out var typeProp) ? typeProp.GetString() ?? "" : "";

        // "not" negates a true or false child but keeps an unknown child unknown.
        return type switch
        {
            "true" => true,
            "compare" => EvaluateCompare(condition, payload),
            "and" => EvaluateGroup(condition, payload, conjunction: true, depth, ref remaining),
            "or" => EvaluateGroup(condition, payload, conjunction: false, depth, ref remaining),
            "not" => condition.TryGetProperty("child", out var child)
                ? EvaluateCore(child, payload, depth + 1, ref remaining) is { } childResult ? !childResult : (bool?)null
                : null,
            "ticketStatus" => EvaluateTicketStatus(condition, payload),
            _ => null
        };
    }

    private static bool? EvaluateCompare(JsonElement condition, IReadOnlyDictionary<string, object> payload)
    {
        if (!condition.TryGetProperty("field", out var fieldProp))
            return null;

        var field = fieldProp.GetString() ?? "";
        // A field that is absent from the payload, or whose value is null, makes the comparison
        // unknown instead of false.
        if (!payload.TryGetValue(field, out var payloadValue) || payloadValue == null)
            return null;

        if (!condition.TryGetProperty("operator", out var opProp))
            return null;

        var op = opProp.GetString() ?? "";

        if (!condition.TryGetProperty("value", out var valueProp))
            return null;

        // Object and null values are rejected. Arrays pass through for "in" and the list
        // operators.
        if (valueProp.ValueKind == JsonValueKind.Object || valueProp.ValueKind == JsonValueKind.Null)
            return null;

        // Any non-string sequence payload, such as a list of tags, is only handled by the list
        // operators. Scalar operators on it return null from EvaluateList.
        if (payloadValue is IEnumerable enumerable && payloadValue is not string)
        {
            return EvaluateList(op, enumerable, valueProp);
        }

        // Equality is textual and case-insensitive. The ordering operators convert both sides to
        // decimal, e.g. payload int 10 against value "9.5" gives 10 > 9.5, so "gt" is true.
        return op switch
        {
            "eq" => CompareEquality(payloadValue, valueProp),
            "neq" => !CompareEquality(payloadValue, valueProp),
            "gt" => CompareNumeric(payloadValue, valueProp) > 0,
            "gte" => CompareNumeric(payloadValue, valueProp) >= 0,
            "lt" => CompareNumeric(payloadValue, valueProp) < 0,
            "lte" => CompareNumeric(payloadValue, valueProp) <= 0,
            "in" => EvaluateIn(payloadValue, valueProp),
            "contains" => EvaluateContains(payloadValue, valueProp),
            _ => null
        };
    }

    private static bool? EvaluateTicketStatus(
        JsonElement condition,
        IReadOnlyDictionary<string, object> payload)
    {
        if (!condition.TryGetProperty("groupCode", out var groupProp) ||
            groupProp.ValueKind != JsonValueKind.String)
            return null;

        var groupCode = groupProp.GetString();
        if (string.IsNullOrEmpty(groupCode))
            return null;

        // The operator defaults to "eq" when it is absent or not a string.
        var op = condition.TryGetProperty("operator", out var opProp) && opProp.ValueKind == JsonValueKind.String
            ? opProp.GetString() ?? "eq"
            : "eq";

        // A missing status key, or a value that is not a string, makes the condition unknown.
        if (!payload.TryGetValue(TicketStatusKeyPrefix + groupCode, out var value) ||
            value is not string current)
            return null;

        if (op == "none")
            return current == TicketStatusNoValue;

        // For every operator other than "none", an empty status is unknown, so "neq" does not
        // match a ticket with no status.
        if (current == TicketStatusNoValue)
            return null;

        if (!condition.TryGetProperty("value", out var valueProp))
            return null;

        // These type checks repeat the validator's rules. Ticket-status matching below is ordinal
        // and case-sensitive, unlike "compare".
        if ((op is "eq" or "neq") && valueProp.ValueKind != JsonValueKind.String)
            return null;

        if (op == "in" && (valueProp.ValueKind != JsonValueKind.Array ||
            valueProp.EnumerateArray().Any(e => e.ValueKind != JsonValueKind.String)))
            return null;

        return op switch
        {
            "eq" => valueProp.ValueKind == JsonValueKind.String && valueProp.GetString() == current,
            "neq" => valueProp.ValueKind == JsonValueKind.String && valueProp.GetString() != current,
            "in" => valueProp.ValueKind == JsonValueKind.Array &&
                valueProp.EnumerateArray().Any(e => e.ValueKind == JsonValueKind.String && e.GetString() == current),
            _ => null
        };
    }

    /// <summary>
    /// Both sides are compared as strings, so payload 5.0m ("5.0") does not equal JSON 5 ("5"),
    /// while bool true and JSON true both become "True".
    /// </summary>
    private static bool CompareEquality(object payloadValue, JsonElement conditionValue)
    {
        var payloadStr = ConvertToString(payloadValue);
        var conditionStr = GetJsonValueAsString(conditionValue);
        return string.Equals(payloadStr, conditionStr, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The sign of the result gives the ordering. Either conversion can throw FormatException,
    /// which EvaluateOutcome catches.
    /// </summary>
    private static int CompareNumeric(object payloadValue, JsonElement conditionValue)
    {
        var payloadNum = ConvertToDecimal(payloadValue);
        var conditionNum = GetJsonValueAsDecimal(conditionValue);
        return payloadNum.CompareTo(conditionNum);
    }

    /// <summary>
    /// Returns true when the payload's text matches any array item, ignoring case. A non-array
    /// value gives null.
    /// </summary>
    private static bool? EvaluateIn(object payloadValue, JsonElement conditionValue)
    {
        if (conditionValue.ValueKind != JsonValueKind.Array)
            return null;

        var payloadStr = ConvertToString(payloadValue);

        foreach (var item in conditionValue.EnumerateArray())
        {
            var itemStr = GetJsonValueAsString(item);
            if (string.Equals(payloadStr, itemStr, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Case-insensitive substring test, e.g. "Urgent order" contains "urgent" is true.
    /// </summary>
    private static bool EvaluateContains(object payloadValue, JsonElement conditionValue)
    {
        var payloadStr = ConvertToString(payloadValue);
        var conditionStr = GetJsonValueAsString(conditionValue);
        return payloadStr.Contains(conditionStr, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Payload items are stringified into a case-insensitive set, and null items are skipped. With
    /// an empty condition array, "containsAny" is false, "containsAll" is true and "containsNone"
    /// is true.
    /// </summary>
    private static bool? EvaluateList(string op, IEnumerable enumerable, JsonElement conditionValue)
    {
        if (conditionValue.ValueKind != JsonValueKind.Array)
            return null;

        var payloadItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in enumerable)
        {
            if (item != null)
                payloadItems.Add(ConvertToString(item));
        }

        var conditionItems = conditionValue.EnumerateArray().Select(GetJsonValueAsString).ToList();

        return op switch
        {
            "containsAny" => conditionItems.Any(payloadItems.Contains),
            "containsAll" => conditionItems.All(payloadItems.Contains),
            "containsNone" => !conditionItems.Any(payloadItems.Contains),
            _ => null
        };
    }

    /// <summary>
    /// Combines children with Kleene logic, starting from the identity value: true for "and", false
    /// for "or". For "and", any false wins, and otherwise any null gives null. For example [true,
    /// null, false] goes true→null→false. Every child is still evaluated and charged to the budget.
    /// An empty "and" is true and an empty "or" is false.
    /// </summary>
    private static bool? EvaluateGroup(
        JsonElement condition,
        IReadOnlyDictionary<string, object> payload,
        bool conjunction,
        int depth,
        ref int remaining)
    {
        if (!condition.TryGetProperty("children", out var childrenProp) ||
            childrenProp.ValueKind != JsonValueKind.Array)
            return null;

        bool? result = conjunction;

        foreach (var child in childrenProp.EnumerateArray())
        {
            var childResult = EvaluateCore(child, payload, depth + 1, ref remaining);

            result = conjunction
                ? result == true
                    ? childResult
                    : result == false || childResult == false
                        ? false
                        : (bool?)null
                : result == false
                    ? childResult
                    : result == true || childResult == true
                        ? true
                        : (bool?)null;
        }

        return result;
    }

    /// <summary>
    /// Formattable values use the invariant culture, so the double 1.5 gives "1.5" in any locale. A
    /// Guid uses its default format.
    /// </summary>
    private static string ConvertToString(object value)
    {
        return value switch
        {
            string s => s,
            Guid g => g.ToString(),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture) ?? "",
            _ => value.ToString() ?? ""
        };
    }

    /// <summary>
    /// Only these types and numeric strings convert. Other types, such as bool or short, throw
    /// FormatException. A NaN or out-of-range double throws OverflowException at the cast.
    /// </summary>
    private static decimal ConvertToDecimal(object value)
    {
        if (value is decimal d) return d;
        if (value is int i) return i;
        if (value is long l) return l;
        if (value is double dbl) return (decimal)dbl;
        if (value is float f) return (decimal)f;
        if (value is string s && decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var dec))
            return dec;
        throw new FormatException("Condition payload is not a finite decimal number.");
    }

    /// <summary>
    /// Numbers keep their raw JSON text, and booleans become "True"/"False" to line up with
    /// bool.ToString in ConvertToString.
    /// </summary>
    private static string GetJsonValueAsString(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString() ?? "",
            JsonValueKind.Number => element.GetRawText(),
            JsonValueKind.True => "True",
            JsonValueKind.False => "False",
            _ => element.GetRawText()
        };
    }

    /// <summary>
    /// A JSON number too large for decimal makes GetDecimal throw FormatException. A string must
    /// parse with the invariant culture.
    /// </summary>
    private static decimal GetJsonValueAsDecimal(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.Number => element.GetDecimal(),
            JsonValueKind.String when decimal.TryParse(element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
            _ => throw new FormatException("Condition value is not a decimal number.")
        };
    }
}
