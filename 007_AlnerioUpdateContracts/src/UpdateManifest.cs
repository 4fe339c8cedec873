using System;
using System.Text.Json.Serialization;

namespace Alnerio.Update.Contracts
{
    /// <summary>
    /// The signed update manifest. The serialized form is canonical
    /// (<see cref="UpdateManifestCodec.CanonicalBytes"/>) and the signature covers those bytes, so
    /// this type is kept trivially serializable: plain properties in a FIXED declaration order, no
    /// collections, no polymorphism. Canonicalization lives in the codec, not in this type.
    /// Unknown members are refused on read.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed record UpdateManifest
    {
        /// <summary>
        /// Schema version of this document. Only 1 exists; any other value is refused.
        /// </summary>
        [JsonPropertyName("schemaVersion")]
        [JsonPropertyOrder(1)]
        public required int SchemaVersion { get; init; }

        /// <summary>
        /// Stable identifier of the product. Regex <c>^[a-z0-9][a-z0-9-]{1,63}$</c>,
        /// e.g. "universal-remote".
        /// </summary>
        [JsonPropertyName("productId")]
        [JsonPropertyOrder(2)]
        public required string ProductId { get; init; }

        /// <summary>Product flavor: "server" or "allinone".</summary>
        [JsonPropertyName("flavor")]
        [JsonPropertyOrder(3)]
        public required string Flavor { get; init; }

        /// <summary>
        /// Target architecture: "x64" or "arm64".
        /// </summary>
        [JsonPropertyName("arch")]
        [JsonPropertyOrder(4)]
        public required string Arch { get; init; }

        /// <summary>Update channel (stable, beta, ...).</summary>
        [JsonPropertyName("channel")]
        [JsonPropertyOrder(5)]
        public required string Channel { get; init; }

        /// <summary>
        /// Update kind: "security", "patch", or "feature".
        /// </summary>
        [JsonPropertyName("kind")]
        [JsonPropertyOrder(6)]
        public required string Kind { get; init; }

        /// <summary>
        /// Monotonic ordinal of this release, companion to <see cref="Version"/>. Must be &gt;= 1.
        /// </summary>
        [JsonPropertyName("releaseSequence")]
        [JsonPropertyOrder(7)]
        public required long ReleaseSequence { get; init; }

        /// <summary>
        /// Human version string (semver), e.g. "0.1.2".
        /// </summary>
        [JsonPropertyName("version")]
        [JsonPropertyOrder(8)]
        public required string Version { get; init; }

        /// <summary>
        /// Absolute <c>https://</c> URI of the installer (<c>http://</c> only to a loopback host).
        /// </summary>
        [JsonPropertyName("artifactUrl")]
        [JsonPropertyOrder(9)]
        public required string ArtifactUrl { get; init; }

        /// <summary>
        /// Installer artifact size in bytes, capped by
        /// <see cref="UpdateManifestValidator.MaxArtifactBytes"/>.
        /// </summary>
        [JsonPropertyName("artifactLength")]
        [JsonPropertyOrder(10)]
        public required long ArtifactLength { get; init; }

        /// <summary>SHA-256 of the installer, lowercase hex (64 chars).</summary>
        [JsonPropertyName("artifactSha256")]
        [JsonPropertyOrder(11)]
        public required string ArtifactSha256 { get; init; }

        /// <summary>The standalone updater delivered with this artifact.</summary>
        [JsonPropertyName("updater")]
        [JsonPropertyOrder(12)]
        public required UpdaterInfo Updater { get; init; }

        /// <summary>When the manifest was published (UTC).</summary>
        [JsonPropertyName("publishedAt")]
        [JsonPropertyOrder(13)]
        public required DateTimeOffset PublishedAt { get; init; }

        /// <summary>
        /// Optional expiry; must be after <see cref="PublishedAt"/>. Omitted from the canonical
        /// bytes when null.
        /// </summary>
        [JsonPropertyName("expiresAt")]
        [JsonPropertyOrder(14)]
        public DateTimeOffset? ExpiresAt { get; init; }

        /// <summary>Key id that signed this manifest; selects the public key from the client's trust set.</summary>
        [JsonPropertyName("keyId")]
        [JsonPropertyOrder(15)]
        public required string KeyId { get; init; }

        /// <summary>
        /// Optional announced next key id (key rotation). Omitted from the canonical bytes when null.
        /// </summary>
        [JsonPropertyName("nextKeyId")]
        [JsonPropertyOrder(16)]
        public string? NextKeyId { get; init; }
    }

    /// <summary>
    /// Refusal codes for manifests.
    /// </summary>
    public static class UpdateRefusalCodes
    {
        /// <summary>
        /// Refusal code for a manifest rated older than the running build; the value is a public
        /// contract string, so renaming it breaks anyone matching on it.
        /// </summary>
        public const string OlderThanBuild = "MANIFEST_OLDER_THAN_BUILD";
        /// <summary>
        /// Refusal code for a manifest that carries no expiresAt; the manifest itself allows a null
        /// expiry, so refusing one is a policy applied by the caller, not by this contract.
        /// </summary>
        public const string NoExpiry = "MANIFEST_NO_EXPIRY";
    }
}
