using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Alnerio.Application.Common.Attributes;

namespace Alnerio.Application.Common.Behaviors;

/// <summary>
/// Serialization helpers for the audit pipeline: the camelCase/enum-as-string options, the
/// payload keys, redaction of <see cref="AuditRedactAttribute"/> properties (cached per type —
/// the request shape is fixed), POS classification, and the "created id" extraction for
/// Add/Save-then-Add… responses (a <c>TDto.Id</c> directly, or on a nested single <c>…Dto</c>).
/// </summary>
internal static class AuditSerialization
{
    /// <summary>
    /// Reserved payload keys start with "$" so camelCased request property names cannot collide
    /// with them.
    /// </summary>
    public const string SubjectKey = "$subject";
    public const string NamesKey = "$names";
    public const string BeforeKey = "before";

    /// <summary>
    /// Shared instance so that every audit payload uses the same naming and enum form, which keeps
    /// stored payloads comparable.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary><c>TDto.Id</c> / single nested <c>…Dto.Id</c> cached per response type (a miss is cached too).</summary>
    private static readonly ConcurrentDictionary<Type, (string Name, PropertyInfo? Property, PropertyInfo IdProp)?> CreatedIdProperties = new();

    /// <summary>
    /// Redacted properties cached per request type: the request shape is fixed, the reflection
    /// isn't needed per call.
    /// </summary>
    public static readonly ConcurrentDictionary<Type, (string Name, string Replacement)[]> RedactedProperties = new();

    /// <summary>
    /// The prefix match is ordinal and case-sensitive, so "deleteItem" or "RemovedFlag" would not
    /// both behave alike: only names starting with the exact capitalised word count.
    /// </summary>
    public static bool IsDelete(string action) => action.StartsWith("Delete", StringComparison.Ordinal) || action.StartsWith("Remove", StringComparison.Ordinal);

    /// <summary>POS actions: every request type in the POS namespace.</summary>
    public static bool IsTillAction(Type request) => request.Namespace?.StartsWith("Alnerio.Application.POS", StringComparison.Ordinal) == true;

    public static JsonNode? ToNode(object? value) => value == null ? null : JsonSerializer.SerializeToNode(value, value.GetType(), Options);

    /// <summary>
    /// The entity id from an Add…/Save-then-Add… response: <c>TDto.Id</c>, or the sole
    /// <c>…Dto.Id</c> among its public properties (cached per response type, a miss is cached
    /// too); the DTO name gives the name ("{dto}Id"). Null if the shape does not match — the
    /// caller must not guess.
    /// </summary>
    public static (string Name, Guid Id)? CreatedId(object response)
    {
        if (response == null) return null;
        // The factory runs once per response type, and a null result is stored too, so types that
        // never match cost a single reflection scan.
        var pair = CreatedIdProperties.GetOrAdd(response.GetType(), static t =>
        {
            // Fast path: the response type itself is a …Dto. Otherwise scan its public properties.
            if (DtoId(t) is { Name: { } n, IdProp: { } idProp }) return (n, null, idProp);
            var found = new List<(PropertyInfo prop, string name, PropertyInfo idProp)>();
            foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Indexers are skipped because GetValue without index arguments would throw on
                // them.
                if (p.GetIndexParameters().Length != 0) continue;
                if (DtoId(p.PropertyType) is { Name: { } dtoName, IdProp: { } idp }) found.Add((p, dtoName, idp));
            }
            // Two or more nested DTOs make the id ambiguous, so the result is null rather than a
            // guess.
            return found.Count == 1 ? (found[0].name, found[0].prop, found[0].idProp) : null;
        });
        if (pair == null) return null;
        var target = pair.Value.Property == null ? response : pair.Value.Property.GetValue(response);
        // An empty Guid counts as no id, as does a nested DTO that is null at runtime.
        return target != null && pair.Value.IdProp.GetValue(target) is Guid id && id != Guid.Empty ? (pair.Value.Name, id) : null;
    }

    /// <summary>
    /// The length check rejects a type named just "Dto". For example, "StockItemDto" yields the key
    /// "stockItemId".
    /// </summary>
    private static (string Name, PropertyInfo IdProp)? DtoId(Type t) =>
        t.Name.EndsWith("Dto", StringComparison.Ordinal) && t.Name.Length > 3 &&
        t.GetProperty("Id", BindingFlags.Public | BindingFlags.Instance) is { PropertyType: { } pt } idProp && pt == typeof(Guid)
            ? (JsonNamingPolicy.CamelCase.ConvertName(t.Name[..^3]) + "Id", idProp)
            : null;

    /// <summary>
    /// The <see cref="AuditRedactAttribute"/> properties of a request type as pairs (camelCase
    /// name → replacement) — cached per type by the caller.
    /// </summary>
    public static (string Name, string Replacement)[] FindRedactedProperties(Type type)
    {
        // Only public properties are scanned, so a redaction attribute on a non-public property
        // has no effect.
        return [.. from p in type.GetProperties()
                   let attr = p.GetCustomAttribute<AuditRedactAttribute>()
                   where attr != null
                   select (JsonNamingPolicy.CamelCase.ConvertName(p.Name), attr.Replacement)];
    }
}
