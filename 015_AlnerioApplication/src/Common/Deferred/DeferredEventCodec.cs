using System.Text.Json;

namespace Alnerio.Application.Common.Deferred;

/// <summary>
/// The <see cref="DeferredEvent"/> journal is read back by a later build, so each payload is a
/// named <see cref="IDeferredPayload"/> per (Kind, Version), and THIS is the only place those
/// pairs are spelled out. Kind strings and Version numbers are frozen: change a payload's shape
/// by adding a V2 and a map entry. Never edit a V1, never renumber.
///
/// A pair this build does not know (rolled back over a journal written by a newer one) raises
/// <see cref="DeferredPayloadUnknownException"/> rather than running the work as null.
/// </summary>
public static class DeferredEventCodec
{
    /// <summary>Every (Kind, Version) pair this build can read, with its payload type.</summary>
    public static IEnumerable<(string Kind, int Version, Type PayloadType)> Registered =>
        TypeOf.Select(p => (p.Key.Kind, p.Key.Version, p.Value));

    /// <summary>
    /// A linear scan over the map. A payload type that is not registered throws rather than being
    /// journalled under a guessed kind.
    /// </summary>
    public static (string Kind, int Version) KindOf(IDeferredPayload payload)
    {
        var type = payload.GetType();
        foreach (var entry in TypeOf)
            if (entry.Value == type) return entry.Key;
        throw new InvalidOperationException(type.Name + " is not a registered deferred payload.");
    }

    /// <summary>
    /// Serialized as the runtime type, so the payload's own properties are written, not only the
    /// interface's.
    /// </summary>
    public static string Serialize(IDeferredPayload payload) => JsonSerializer.Serialize(payload, payload.GetType(), Json);

    /// <summary>
    /// Throws for a pair absent from <see cref="Registered"/>, and for a stored payload that
    /// reads as JSON null, so this never yields null.
    /// </summary>
    public static IDeferredPayload Deserialize(string kind, int version, string json) =>
        TypeOf.TryGetValue((kind, version), out var type)
            ? (IDeferredPayload)(JsonSerializer.Deserialize(json, type, Json) ?? throw new DeferredPayloadUnknownException(kind, version))
            : throw new DeferredPayloadUnknownException(kind, version);

    /// <summary>
    /// Plain General defaults — deliberately not the Web defaults.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.General);

    static readonly IReadOnlyDictionary<(string Kind, int Version), Type> TypeOf =
        new Dictionary<(string, int), Type>
        {
            // Each key is a frozen pair. Registering the same payload type under two pairs would
            // make KindOf return whichever entry it reaches first.
            [("TicketStateChanged", 1)] = typeof(TicketStateChangedPayloadV1),
            [("TicketStatusChanged", 1)] = typeof(TicketStatusChangedPayloadV1),
            [("TicketVoided", 1)] = typeof(TicketVoidedPayloadV1),
            [("TicketCreated", 1)] = typeof(TicketCreatedPayloadV1),
            [("ReceiptIssuance", 1)] = typeof(ReceiptIssuancePayloadV1),
            [("FollowRetry", 1)] = typeof(FollowRetryPayloadV1),
            [("PrintBell", 1)] = typeof(PrintBellPayloadV1),
            [("RuleAction", 1)] = typeof(RuleActionPayloadV1),
        };
}

/// <summary>
/// This build's <see cref="DeferredEventCodec"/> has no payload for the stored (Kind, Version).
/// </summary>
public sealed class DeferredPayloadUnknownException(string kind, int version)
    : Exception($"Unknown deferred payload version: {kind} v{version}.");
