/*
 * Dry-runs a rule definition against sample facts and reports whether it would match, with a
 * per-node condition trace. Simulate first enforces size limits, runs the create-rule validator,
 * and resolves the event and every action against the injected descriptors. It also checks each
 * action's parameter JSON, returning an Invalid result if anything failed. It then types each
 * sample fact by its field and evaluates the condition tree as a whole and node by node, then
 * combines the result with an optional department scope.
 */
using System.Text.Json;
using FluentValidation;
using FluentValidation.Results;
using Alnerio.Application.Automation.Commands;
using Alnerio.Application.Automation.Services;
using Alnerio.Mediation;
using Alnerio.RuleEngine.Abstractions;
using Alnerio.RuleEngine.Conditions;

namespace Alnerio.Application.Automation.Queries;

/// <summary>
/// Descriptors are matched by type name with FirstOrDefault, so when two share a type the first in
/// enumeration order is used.
/// </summary>
public sealed class SimulateRuleQueryHandler(
    IEnumerable<IEventTypeDescriptor> events,
    IEnumerable<IActionTypeDescriptor> actions) :
    IRequestHandler<SimulateRuleQuery, RuleSimulationDto>
{
    /// <summary>
    /// Task.FromResult means the work runs synchronously, and any exception, including
    /// cancellation, is thrown from Handle itself rather than from a faulted task.
    /// </summary>
    public Task<RuleSimulationDto> Handle(
        SimulateRuleQuery request,
        CancellationToken ct) =>
        Task.FromResult(Simulate(request, ct));

    private RuleSimulationDto Simulate(
        SimulateRuleQuery request,
        CancellationToken ct)
    {
        List<string> errors = [];
        // Caps: conditions 65536 chars, 128 facts, 100 actions, 128 department ids, 200-char fact
        // keys, 4096-char fact values, 16384-char action parameters; a null action or null
        // parameters also fails. A breach returns at once with only this error, so no later check
        // sees oversized input.
        if (request.ConditionsJson is null
            || request.ConditionsJson.Length > 65536
            || request.Facts is null
            || request.Facts.Count > 128
            || request.Actions is null
            || request.Actions.Count > 100
            || request.DepartmentIds?.Count > 128
            || request.Facts.Any(f => f.Key.Length > 200 || f.Value?.Length > 4096)
            || request.Actions.Any(a =>
                a is null
                || a.ParametersJson is null
                || a.ParametersJson.Length
                > 16384))
        {
            errors.Add("SIMULATION_INPUT_LIMIT");
            return Invalid();
        }
        // Validator errors are collected as PropertyName: ErrorCode and do not stop the checks
        // below, so one response can list shape, event, scope and action problems together.
        ValidationResult shape = new CreateRuleCommandValidator().Validate(new CreateRuleCommand(
            "Simulation",
            request.EventType,
            request.ConditionsJson,
            0,
            request.Actions,
            null));
        errors.AddRange(shape.Errors.Select(e => $"{e.PropertyName}: {e.ErrorCode}"));

        // An unknown event is only recorded here; the descriptor! use further down depends on the
        // error check returning first.
        IEventTypeDescriptor? descriptor = events.FirstOrDefault(
            e => e.EventType == request.EventType);
        if (descriptor is null)
        {
            errors.Add("SIMULATION_EVENT_UNKNOWN");
        }
        // An empty department list counts as no scope, so it is accepted for any event type.
        if (request.DepartmentIds is { Count: > 0 }
            && !RuleDepartmentScope.Supports(request.EventType))
        {
            errors.Add("SIMULATION_SCOPE_UNSUPPORTED");
        }

        foreach (CreateRuleActionDto action in request.Actions)
        {
            ct.ThrowIfCancellationRequested();
            IActionTypeDescriptor? descriptorA = actions.FirstOrDefault(
                a => a.ActionType == action.ActionType);
            // An unknown action skips its parameter checks but is still reported.
            if (descriptorA is null)
            {
                errors.Add("SIMULATION_ACTION_UNKNOWN");
                continue;
            }
            try
            {
                using JsonDocument parameters = JsonDocument.Parse(action.ParametersJson);
                // Parameters must be a JSON object; an array such as [] or a scalar gets this
                // code, and malformed JSON gets the same code from the catch below.
                if (parameters.RootElement.ValueKind != JsonValueKind.Object)
                {
                    errors.Add($"{action.ActionType}: SIMULATION_PARAMETERS_INVALID");
                    continue;
                }
                foreach (var required in descriptorA.Parameters.Where(p => p.IsRequired))
                {
                    // A required parameter fails when it is missing, JSON null, or a blank or
                    // whitespace string; values such as 0, false or {} pass.
                    if (!parameters.RootElement.TryGetProperty(
                            required.ParameterName,
                            out JsonElement value)
                        || value.ValueKind == JsonValueKind.Null
                        || (value.ValueKind == JsonValueKind.String
                            && string.IsNullOrWhiteSpace(value.GetString())))
                    {
                        errors.Add(
                            $"{action.ActionType}.{required.ParameterName}: SIMULATION_PARAMETER_REQUIRED");
                    }
                }
            }
            catch (JsonException)
            {
                errors.Add($"{action.ActionType}: SIMULATION_PARAMETERS_INVALID");
            }
        }
        // Everything below needs a known event descriptor and usable input, so any error collected
        // so far ends the run.
        if (errors.Count > 0) return Invalid();

        using JsonDocument document = JsonDocument.Parse(request.ConditionsJson);
        Dictionary<string, EventFieldType> fields = descriptor!.Fields.ToDictionary(
            f => f.FieldPath,
            f => f.FieldType,
            StringComparer.Ordinal);
        if (RuleDepartmentScope.Supports(request.EventType))
        {
            // For events that support department scope, ticket.departmentId is typed as Guid even
            // if the descriptor omits it, so a department sample can feed the scope check.
            fields["ticket.departmentId"] = EventFieldType.Guid;
        }
        // Each ticketStatus node adds a Boolean field ticketStatus.<groupCode>, so samples like
        // "true" for those keys are accepted.
        AddStatusFields(document.RootElement, fields);

        Dictionary<string, object?> facts = new(StringComparer.Ordinal);
        foreach (var fact in request.Facts)
        {
            // A null value drops the fact, so it is absent from what the evaluator sees.
            if (fact.Value is null) continue;
            if (!fields.TryGetValue(fact.Key, out EventFieldType type))
            {
                errors.Add($"{fact.Key}: SIMULATION_FIELD_UNKNOWN");
                continue;
            }
            // Each fact is checked before returning, so several bad facts are reported at once.
            try { facts[fact.Key] = ParseFact(fact.Value, type); }
            catch (Exception ex) when (ex is FormatException
                or OverflowException or JsonException)
            {
                errors.Add($"{fact.Key}: SIMULATION_FACT_INVALID");
            }
        }
        if (errors.Count > 0) return Invalid();

        List<SimulatedConditionDto> trace = [];
        Trace(document.RootElement, "$", facts, trace, ct);
        bool? conditions = ConditionEvaluator.EvaluateOutcome(
            document.RootElement,
            facts);
        // true when no departments are given; null when the sample lacks a Guid
        // ticket.departmentId; otherwise whether the list contains that id.
        bool? scope = request.DepartmentIds is { Count: > 0 }
            ? (facts.TryGetValue("ticket.departmentId", out object? departmentId)
                && departmentId is Guid id
                    ? request.DepartmentIds.Contains(id)
                    : null)
            : true;
        // A definite NoMatch from either side beats Unknown: conditions true with scope false
        // gives NoMatch, conditions null with scope true gives Unknown, conditions null with scope
        // false gives NoMatch, and conditions false gives NoMatch whatever the scope.
        string outcome = request.IsEnabled
            ? Outcome(conditions == true || (scope != true && conditions is null)
                ? scope
                : conditions)
            : "Disabled";
        return new(
            outcome,
            Outcome(conditions),
            Outcome(scope),
            trace,
            request.Actions.OrderBy(a => a.SortOrder)
                .Select(a => new SimulatedActionDto(
                    a.ActionType,
                    a.SortOrder,
                    a.ExecutionMode,
                    outcome == "Match"))
                .ToList(),
            errors);

        RuleSimulationDto Invalid() => new(
            "Invalid",
            "Unknown",
            "Unknown",
            [],
            [],
            errors);
    }

    /// <summary>
    /// Text and any other field type stay as the raw string. bool.Parse accepts "true" or "false"
    /// in any case. A GuidList splits on commas and trims each entry, so an empty entry, as after a
    /// trailing comma, throws FormatException.
    /// </summary>
    private static object ParseFact(string text, EventFieldType type) => type switch
    {
        EventFieldType.Number => ParseDecimal(text),
        EventFieldType.Boolean => bool.Parse(text),
        EventFieldType.Guid => Guid.Parse(text),
        EventFieldType.Date => DateTimeOffset.Parse(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind),
        EventFieldType.GuidList when text.Length == 0 => Array.Empty<Guid>(),
        EventFieldType.GuidList => text.Split(',')
            .Select(v => Guid.Parse(v.Trim()))
            .ToArray(),
        _ => text
    };

    /// <summary>
    /// Only a leading sign and a decimal point are allowed: thousands separators, exponents and
    /// surrounding whitespace all throw FormatException.
    /// </summary>
    private static decimal ParseDecimal(string text)
    {
        // Strips the sign, leading zeros and trailing fraction zeros so equal numbers compare
        // equal: "-007.50" becomes "-7.5", and "-0.0" becomes "0".
        string normalize(string input)
        {
            bool negative = input.StartsWith('-');
            string[] parts = input.TrimStart('+', '-').Split('.');
            string whole = parts[0].TrimStart('0');
            string fraction = parts.Length > 1 ? parts[1].TrimEnd('0') : string.Empty;
            string value = (whole.Length == 0 ? "0" : whole)
                + (fraction.Length > 0 ? "." + fraction : string.Empty);
            return negative && value != "0" ? "-" + value : value;
        }
        decimal parsed = decimal.Parse(
            text,
            System.Globalization.NumberStyles.AllowLeadingSign
                | System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture);
        // decimal.Parse silently rounds beyond 28-29 significant digits,
        // which would cause a semantically different comparison than the
        // operator the simulator claims to model. Reject rather than round.
        if (normalize(text) != normalize(parsed.ToString(
                System.Globalization.CultureInfo.InvariantCulture)))
        {
            throw new FormatException("Sample number exceeds decimal precision.");
        }
        return parsed;
    }

    private static string Outcome(bool? value) =>
        value is null ? "Unknown" : value.Value ? "Match" : "NoMatch";

    /// <summary>
    /// Walks the same and/or children and not child shapes that Trace walks; other types are
    /// leaves. A node without a string "type" makes GetProperty throw, which is not caught in
    /// Simulate.
    /// </summary>
    private static void AddStatusFields(
        JsonElement node,
        Dictionary<string, EventFieldType> fields)
    {
        string type = node.GetProperty("type").GetString()!;
        if (type == "ticketStatus")
        {
            fields[$"ticketStatus.{node.GetProperty("groupCode").GetString()!}"]
                = EventFieldType.Boolean;
        }
        if (type is "and" or "or")
        {
            foreach (JsonElement child in node.GetProperty("children").EnumerateArray())
            {
                AddStatusFields(child, fields);
            }
        }
        if (type == "not")
        {
            AddStatusFields(node.GetProperty("child"), fields);
        }
    }

    /// <summary>
    /// Paths start at "$"; and/or children add their index and a not child adds ".not", so
    /// "$.1.not" is the child of the not under the root's second child.
    /// </summary>
    private static void Trace(
        JsonElement node,
        string path,
        Dictionary<string, object?> facts,
        List<SimulatedConditionDto> trace,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        string type = node.GetProperty("type").GetString()!;
        string? field = type switch
        {
            "ticketStatus" => $"ticketStatus.{node.GetProperty("groupCode").GetString()!}",
            "compare" => node.GetProperty("field").GetString(),
            _ => null
        };
        // Each node is evaluated on its own, so a subtree's outcome is shown even when its parent
        // is already decided. Compare and ticketStatus nodes default to "eq" when no operator is
        // given, and values are kept as raw JSON text.
        trace.Add(new SimulatedConditionDto(
            path,
            type,
            field,
            type is "compare" or "ticketStatus"
                ? node.TryGetProperty("operator", out JsonElement op) ? op.GetString() : "eq"
                : null,
            node.TryGetProperty("value", out JsonElement value) ? value.GetRawText() : null,
            Outcome(ConditionEvaluator.EvaluateOutcome(node, facts))));
        if (type is "and" or "or")
        {
            int index = 0;
            foreach (JsonElement child in node.GetProperty("children").EnumerateArray())
            {
                Trace(child, $"{path}.{index++}", facts, trace, ct);
            }
        }
        if (type == "not")
        {
            Trace(node.GetProperty("child"), path + ".not", facts, trace, ct);
        }
    }
}
