using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alnerio.UpdateSigning;

/// <summary>
/// The detached update key-set payload: the product's release keys,
/// versioned by keySetVersion. Unknown JSON members are rejected.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record UpdateKeySet
{
    /// <summary>
    /// Neither constant is checked by this record; any SchemaVersion and any number of ReleaseKeys
    /// deserialize.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    public const int MaxReleaseKeys = 16;

    /// <summary>
    /// The JsonPropertyOrder values fix member order in serialized output, independent of
    /// declaration order.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    [JsonPropertyOrder(1)]
    public required int SchemaVersion { get; init; }

    [JsonPropertyName("productId")]
    [JsonPropertyOrder(2)]
    public required string ProductId { get; init; }

    [JsonPropertyName("keySetVersion")]
    [JsonPropertyOrder(3)]
    public required long KeySetVersion { get; init; }

    [JsonPropertyName("issuedAt")]
    [JsonPropertyOrder(4)]
    public required DateTimeOffset IssuedAt { get; init; }

    [JsonPropertyName("releaseKeys")]
    [JsonPropertyOrder(5)]
    public required IReadOnlyList<string> ReleaseKeys { get; init; }
}

/// <summary>
/// Transport envelope for a key-set: the same base64(payload) |
/// base64(sig) | keyId triple shape as the update manifest envelope.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record SignedKeySet
{
    [JsonPropertyName("payload")]
    public required string Payload { get; init; }

    [JsonPropertyName("signature")]
    public required string Signature { get; init; }

    [JsonPropertyName("keyId")]
    public required string KeyId { get; init; }

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    public string ToJson() =>
        JsonSerializer.Serialize(this, WriteOptions);

    public static SignedKeySet FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new FormatException("key set json is empty");
        // The length cap runs before deserializing, so at most 16,384 chars ever reach the JSON
        // parser.
        if (json.Length > MaxEnvelopeChars) throw new FormatException($"key set json too large: {json.Length} chars");
        try
        {
            // The JSON literal null deserializes to null, hence the explicit throw.
            return JsonSerializer.Deserialize<SignedKeySet>(json)
                ?? throw new FormatException("key set deserialized to null");
        }
        catch (JsonException ex)
        {
            // Missing required members and unknown members also surface as JsonException, so
            // callers only ever see FormatException from this method.
            throw new FormatException("key set is not well-formed JSON: " + ex.Message, ex);
        }
    }

    /// <summary>Upper bound on the accepted envelope JSON length, in chars.</summary>
    public const int MaxEnvelopeChars = 16_384;
}

/// <summary>
/// Result of verifying a signed key-set: on success the key-set and its
/// release keys, otherwise the reason it was rejected.
/// </summary>
public sealed record KeySetVerificationResult(
    bool IsValid,
    UpdateKeySet KeySet,
    IReadOnlyList<TrustedUpdateKey> ReleaseKeys,
    string Reason)
{
    public static KeySetVerificationResult Valid(UpdateKeySet set, IReadOnlyList<TrustedUpdateKey> keys) =>
        new(true, set, keys, null);

    /// <summary>
    /// On failure ReleaseKeys is an empty array rather than null, so callers can enumerate it
    /// unconditionally. Reason is null only on success.
    /// </summary>
    public static KeySetVerificationResult Invalid(string reason) =>
        new(false, null, Array.Empty<TrustedUpdateKey>(), reason);
}
