using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alnerio.Update.Client;

/// <summary>
/// On-disk form of the install request handed to the out-of-band updater.
/// Camel-cased. Unknown members are refused on read, so a request shape one
/// side does not understand fails safe instead of silently dropping a field.
/// <para>
/// Carries ONLY its own identity and the path to the signed-envelope file.
/// </para>
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record UpdateRequest
{
    /// <summary>
    /// Property names and order are fixed so that the JSON layout the updater reads does not depend
    /// on C# member names.
    /// </summary>
    [JsonPropertyName("updateId")]
    [JsonPropertyOrder(1)]
    public required string UpdateId { get; init; }

    [JsonPropertyName("signedManifestPath")]
    [JsonPropertyOrder(2)]
    public required string SignedManifestPath { get; init; }

    /// <summary>
    /// The options are shared and static because they are only read, and indented output keeps the
    /// request file readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    public string ToJson() => JsonSerializer.Serialize(this, WriteOptions);
}
