using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alnerio.Update.Contracts;

/// <summary>
/// The signed-manifest envelope (contract A2) as a C# in-memory model. The
/// update channel wire format is exactly the signed manifest, unchanged from
/// development (FR-024); each HTTP response — and each on-disk manifest file /
/// SMB share — carries exactly one envelope.
///
/// <para>
/// Three fields: <see cref="Payload"/> (Base64 payload), <see cref="Signature"/>
/// (Base64 signature), <see cref="KeyId"/> (the signing key's identifier — lets
/// the server choose which key to verify against; v1 has exactly one key, so no
/// decision yet). No inner <c>ts</c> field. Unknown members fail closed
/// (FA-006/FA-007) — every invalid packet is refused, never partially applied.
/// </para>
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record SignedManifest
{
    /// <summary>The exact bytes that are signed — Base64 of the inner payload
    /// (<see cref="ManifestPayload"/>).</summary>
    [JsonPropertyName("payload")]
    public required string Payload { get; init; }

    /// <summary>Detached Ed25519 signature over the payload bytes, Base64.</summary>
    [JsonPropertyName("signature")]
    public required string Signature { get; init; }

    /// <summary>Identifier of the key that produced <see cref="Signature"/> — lets
    /// the server choose which key to verify against (v1: always the one shipped
    /// key).</summary>
    [JsonPropertyName("keyId")]
    public required string KeyId { get; init; }

    /// <summary>
    /// Indented output is used for writing only; FromJson uses default options, and whitespace does
    /// not change how the envelope is parsed.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>The decoded payload bytes — the exact bytes covered by the
    /// signature (never goes through the model).</summary>
    [JsonIgnore]
    public byte[] PayloadBytes => Convert.FromBase64String(Payload);

    /// <summary>The decoded detached-signature bytes.</summary>
    [JsonIgnore]
    public byte[] SignatureBytes => Convert.FromBase64String(Signature);

    /// <summary>Serializes this envelope (indented write options —
    /// human-reviewable manifest.json, FR-006; property names verbatim).</summary>
    public string ToJson() => JsonSerializer.Serialize(this, WriteOptions);

    /// <summary>Deserializes an envelope (the single canonical entry that fires
    /// unmapped-field rejection, FR-032). The 262144-char input cap (NFR-008) is
    /// checked before <c>JsonSerializer.Deserialize</c> so no parse cost is paid
    /// on an oversized document. Wraps <see cref="JsonException"/> as
    /// <see cref="ManifestFormatException"/>.</summary>
    public static SignedManifest FromJson(string json)
    {
        // Null, empty and whitespace-only input are all reported as one format error before the
        // length and parse steps.
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new ManifestFormatException("signed manifest json is empty");
        }

        // The cap counts UTF-16 chars, not bytes. A string of exactly 262144 chars still passes to
        // the parser.
        if (json.Length > 262144)
        {
            throw new ManifestFormatException(
                $"signed manifest json too large: {json.Length} chars exceeds cap {262144}");
        }

        // Unmapped members, missing required properties and malformed JSON all surface as
        // JsonException, so one catch turns them into format errors.
        try
        {
            // A bare JSON null deserializes to null without throwing, so it is mapped to a format
            // error explicitly.
            return JsonSerializer.Deserialize<SignedManifest>(json)
                   ?? throw new ManifestFormatException("signed manifest deserialized to null");
        }
        catch (JsonException ex)
        {
            // The serializer's own message is appended as it stands; any control-character
            // stripping and bounding is not done here.
            throw new ManifestFormatException("signed manifest is not well-formed JSON: " + ex.Message, ex);
        }
    }
}
