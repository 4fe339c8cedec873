/*
 * Turns rule-event property values into JSON elements tagged with their type, and turns them back
 * into values of the same type. For example, an int 5 is stored as ("int", 5) and restores as an
 * int rather than as a generic JSON number.
 */
using System.Text.Json;

namespace Alnerio.Application.Common.Deferred;

/// <summary>
/// One serialized rule-event property together with its type tag.
/// </summary>
public sealed record RuleFact(string Type, JsonElement Value)
{
    /// <summary>
    /// The order of cases matters: a Guid[] matches IReadOnlyList&lt;Guid&gt; and is tagged
    /// "guids", while a List&lt;string&gt; is tagged "strings". Any other type, such as a
    /// Dictionary, throws and names that type.
    /// </summary>
    public static RuleFact Capture(object? value) => value switch
    {
        null => new("null", JsonSerializer.SerializeToElement<object?>(null)),
        Guid => new("guid", JsonSerializer.SerializeToElement(value)),
        string => new("string", JsonSerializer.SerializeToElement(value)),
        bool => new("bool", JsonSerializer.SerializeToElement(value)),
        decimal => new("decimal", JsonSerializer.SerializeToElement(value)),
        int => new("int", JsonSerializer.SerializeToElement(value)),
        long => new("long", JsonSerializer.SerializeToElement(value)),
        double => new("double", JsonSerializer.SerializeToElement(value)),
        float => new("float", JsonSerializer.SerializeToElement(value)),
        DateTime => new("datetime", JsonSerializer.SerializeToElement(value)),
        DateTimeOffset => new("instant", JsonSerializer.SerializeToElement(value)),
        JsonElement => new("json", JsonSerializer.SerializeToElement(value)),
        IReadOnlyList<Guid> => new("guids", JsonSerializer.SerializeToElement(value)),
        IReadOnlyList<string> => new("strings", JsonSerializer.SerializeToElement(value)),
        _ => throw new InvalidOperationException(
            $"Unsupported workflow fact type: {value.GetType().Name}.")
    };

    /// <summary>
    /// List tags restore as arrays, so a captured List&lt;string&gt; comes back as string[]. A
    /// "null" tag whose element is not JSON null falls through to the unknown-type error.
    /// </summary>
    public object? Restore() => Type switch
    {
        "null" when Value.ValueKind == JsonValueKind.Null => null,
        "guid" => Value.GetGuid(),
        "string" => Value.GetString(),
        "bool" => Value.GetBoolean(),
        "decimal" => Value.GetDecimal(),
        "int" => Value.GetInt32(),
        "long" => Value.GetInt64(),
        "double" => Value.GetDouble(),
        "float" => Value.GetSingle(),
        "datetime" => Value.GetDateTime(),
        "instant" => Value.GetDateTimeOffset(),
        "json" => Value.Clone(),
        "guids" => JsonSerializer.Deserialize<Guid[]>(Value),
        "strings" => JsonSerializer.Deserialize<string[]>(Value),
        _ => throw new InvalidOperationException($"Unknown workflow fact type: {Type}.")
    };
}
