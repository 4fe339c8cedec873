using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alnerio.Update.Contracts;

/// <summary>
/// The host's self-description in the update channel (research.md D10): a signed
/// manifest whose <c>payload.updater</c> block points at the standalone updater
/// build (url, length, sha256, version), so a host discovers and fetches its own
/// updater through the already-measured manifest without new trust plumbing. The
/// host build embeds the matching minimum sources-protocol value; the url/version
/// are runtime facts.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record UpdaterInfo
{
    /// <summary>Download location of the standalone updater build (lowercase
    /// https origin; the length/hash fields close origin compromise).</summary>
    [JsonPropertyName("url"), JsonPropertyOrder(1)]
    public required string Url { get; init; }

    /// <summary>Expected length of the updater artifact (informational — the
    /// hash is the closure).</summary>
    [JsonPropertyName("length"), JsonPropertyOrder(2)]
    public required long Length { get; init; }

    /// <summary>SHA-256 of the updater artifact vs the measured bytes.</summary>
    [JsonPropertyName("sha256"), JsonPropertyOrder(3)]
    public required string Sha256 { get; init; }

    /// <summary>The updater build's 3-part version (display only).</summary>
    [JsonPropertyName("version"), JsonPropertyOrder(4)]
    public required string Version { get; init; }

    /// <summary>Minimum sources-protocol value this updater build embeds — the
    /// updater refuses manifests below it.</summary>
    [JsonPropertyName("minProtocol"), JsonPropertyOrder(5)]
    public required int MinProtocol { get; init; }
}
