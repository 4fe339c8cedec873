using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// Stamps and reads the issuance block in a receipt payload. The block rides in the payload as
/// <c>issuance</c>.
/// </summary>
public static class IssuancePayload
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, so Stamp and Read
    /// agree on the block's shape.
    /// </summary>
    private static readonly JsonSerializerOptions Camel = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Marks a receipt payload as an issued document: sets the <c>isCopy</c>, <c>isPreBill</c>
    /// and <c>isVoided</c> flags from the block's kind, records whether the drawer opens, and
    /// embeds the block itself.
    /// </summary>
    public static string Stamp(string payloadJson, IssuanceBlock block, bool opensDrawer = false)
    {
        var node = JsonNode.Parse(payloadJson)?.AsObject()
            ?? throw new InvalidOperationException("A receipt payload is a JSON object.");

        // Exactly one of the three flags can be true, since Kind holds one value; any other kind,
        // such as the default "Document", leaves all three false.
        node["isCopy"] = block.Kind == "Copy";
        node["isPreBill"] = block.Kind == "PreBill";
        node["isVoided"] = block.Kind == "Voided";
        node["opensDrawer"] = opensDrawer;
        // Stamping replaces any earlier block and flags, so stamping twice keeps only the last
        // kind.
        node["issuance"] = JsonSerializer.SerializeToNode(block, Camel);

        return node.ToJsonString();
    }

    /// <summary>
    /// Points the payload's logo at <paramref name="logoUrl"/>.
    /// </summary>
    public static string WithLogo(string payloadJson, string logoUrl)
    {
        var node = JsonNode.Parse(payloadJson)!.AsObject();
        node["logoUrl"] = logoUrl;
        return node.ToJsonString();
    }

    public static IssuanceBlock? Read(string payloadJson)
    {
        try
        {
            // Malformed JSON or an issuance value that does not fit the record gives null instead
            // of throwing.
            var root = JsonNode.Parse(payloadJson);
            var node = root?["issuance"];
            return node is null ? null : JsonSerializer.Deserialize<IssuanceBlock>(node, Camel);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
