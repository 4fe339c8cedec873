using System.Text.Json.Nodes;

namespace Alnerio.Application.Common.Behaviors;

/// <summary>
/// The redaction predicate for stored audit payloads: a name test that masks the values of
/// credential-named properties at any depth.
/// </summary>
/// <remarks>
/// Runs after <see cref="AuditBehavior{TRequest,TResponse}"/>'s own per-property redaction,
/// as the last step before a payload is stored.
/// </remarks>
public static class AuditSensitivity
{
    /// <summary>The uniform mask written over sensitive values.</summary>
    public const string Redacted = "***REDACTED***";

    /// <summary>Whole-name credential spellings, matched case-insensitively.</summary>
    private static readonly HashSet<string> ExactNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "password", "passwordHash", "token", "secret", "pin",
        "setupCode", "secretKey", "privateKey", "apiKey",
    };

    /// <summary>Camel-suffix credential compounds (<c>receiptPin</c>, <c>accessToken</c>).</summary>
    private static readonly string[] Suffixes = ["Pin", "Token", "Secret", "Password", "PasswordHash"];

    /// <summary>
    /// The word-test. A name is sensitive when it is one of the exact names, or ends with a
    /// marker, case-sensitively, behind a non-empty stem — so an innocent <c>"Spin"</c>
    /// survives.
    /// </summary>
    public static bool IsSensitiveName(string name)
    {
        // A set hit ignores case, so "PIN" and "Password" match here even though suffix matching
        // below is case-sensitive.
        if (ExactNames.Contains(name))
            return true;

        foreach (var suffix in Suffixes)
            if (name.Length > suffix.Length && name.EndsWith(suffix, StringComparison.Ordinal))
                return true;

        return false;
    }

    /// <summary>
    /// Overwrite the value of every sensitive-named, non-null property at any depth of the
    /// payload.
    /// </summary>
    public static void RedactByName(JsonNode node)
    {
        if (node is JsonObject objectNode)
        {
            // The key list is copied before values are rewritten.
            foreach (var key in objectNode.Select(p => p.Key).ToList())
            {
                if (IsSensitiveName(key))
                {
                    // An explicit null is left as null, so a missing credential stays visibly
                    // missing.
                    if (objectNode[key] is not null)
                        objectNode[key] = Redacted;
                }
                else
                {
                    // A null child reaches the recursive call but matches neither branch, so it is
                    // passed over.
                    RedactByName(objectNode[key]!);
                }
            }
        }
        else if (node is JsonArray arrayNode)
        {
            foreach (var item in arrayNode)
                RedactByName(item!);
        }
    }

    /// <summary>
    /// Redact a stored JSON document. Returns null when the value is not parseable JSON or
    /// when nothing was redacted — the caller substitutes its own no-op marker.
    /// </summary>
    public static string? RedactStoredPayload(string payload)
    {
        JsonNode? node;
        try
        {
            node = JsonNode.Parse(payload);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }

        if (node is null)
            return null;

        // An unchanged document re-serializes to the same text.
        var before = node.ToJsonString();
        RedactByName(node);
        var after = node.ToJsonString();
        return before == after ? null : node.ToJsonString(AuditSerialization.Options);
    }
}
