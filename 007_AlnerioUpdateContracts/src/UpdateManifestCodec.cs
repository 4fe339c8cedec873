using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alnerio.Update.Contracts
{
    /// <summary>
    /// Canonical encode / strict parse for <see cref="UpdateManifest"/> — the one place that defines
    /// the bytes the signature commits to.
    ///
    /// Canonical form: compact JSON (no insignificant whitespace), properties in the declared
    /// record order, relaxed escaping (<see cref="JavaScriptEncoder.UnsafeRelaxedJsonEscaping"/>),
    /// null-valued optional members omitted. Round-tripping the manifest through
    /// <see cref="CanonicalBytes"/> must reproduce the presented bytes exactly (<see cref="Parse"/>).
    /// </summary>
    public static class UpdateManifestCodec
    {
        /// <summary>The schemaVersion this build writes and accepts.</summary>
        public const int CurrentSchemaVersion = 1;

        /// <summary>
        /// Domain separator prepended to the canonical bytes to form the signing input.
        /// </summary>
        public const string DomainSeparator = "alnerio.update.v1\n";

        /// <summary>
        /// Encoded once so every signing input begins with the same prefix bytes; changing
        /// DomainSeparator invalidates every existing signature.
        /// </summary>
        private static readonly byte[] DomainSeparatorBytes =
            Encoding.UTF8.GetBytes(DomainSeparator);

        /// <summary>
        /// Any change to these options changes the canonical bytes and therefore every signature;
        /// Parse reuses them, so published manifests would stop round-tripping.
        /// </summary>
        private static readonly JsonSerializerOptions CanonicalWriteOptions = new()
        {
            WriteIndented = false,
            // Relaxed escaping: < > & ' are written as-is rather than as \u003C\u003E\u0026\u0027.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            // Null-valued optional members (expiresAt, nextKeyId) are omitted from the
            // canonical bytes.
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        // Every strictness rule is spelled out explicitly, so non-canonical key casing,
        // trailing commas, comments and quoted numbers are refused.
        private static readonly JsonSerializerOptions StrictReadOptions = new()
        {
            PropertyNameCaseInsensitive = false,
            AllowTrailingCommas = false,
            ReadCommentHandling = JsonCommentHandling.Disallow,
            NumberHandling = JsonNumberHandling.Strict,
            // Same encoder as CanonicalWriteOptions.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>
        /// Serializes the manifest to its canonical UTF-8 bytes. Property order follows the declared
        /// record order; null-valued optional members are omitted.
        /// </summary>
        public static byte[] CanonicalBytes(UpdateManifest manifest)
        {
            // Serialization order comes from JsonPropertyOrder, so reordering or renumbering the
            // record's properties changes the signed bytes.
            ArgumentNullException.ThrowIfNull(manifest);
            return JsonSerializer.SerializeToUtf8Bytes(manifest, CanonicalWriteOptions);
        }

        /// <summary>
        /// Builds the exact bytes the manifest's detached signature must cover:
        /// <see cref="DomainSeparator"/> followed by the canonical UTF-8 bytes.
        /// </summary>
        public static byte[] SigningInput(byte[] canonicalBytes)
        {
            ArgumentNullException.ThrowIfNull(canonicalBytes);
            // The output length is the prefix length plus the body length, e.g. a 16-byte
            // separator and a 300-byte body give 316 bytes; an empty body yields just the
            // separator.
            var output = new byte[DomainSeparatorBytes.Length + canonicalBytes.Length];
            Buffer.BlockCopy(DomainSeparatorBytes, 0, output, 0, DomainSeparatorBytes.Length);
            // The body starts right after the separator, so a verifier must rebuild this exact
            // concatenation rather than sign or check the bare canonical bytes.
            Buffer.BlockCopy(
                canonicalBytes, 0, output, DomainSeparatorBytes.Length, canonicalBytes.Length);
            return output;
        }

        /// <summary>
        /// Parses manifest bytes with strict (exact) handling, then rejects any byte
        /// presentation that does not round-trip through <see cref="CanonicalBytes"/>
        /// bit-for-bit: non-canonical number spelling, escaping, member order, duplicate keys,
        /// trailing bytes, UTF-8 BOM, or insignificant whitespace all throw
        /// <see cref="ManifestFormatException"/>.
        /// </summary>
        /// <exception cref="ManifestFormatException">
        /// The bytes are not one exact canonical manifest encoding.
        /// </exception>
        public static UpdateManifest Parse(byte[] canonicalBytes)
        {
            ArgumentNullException.ThrowIfNull(canonicalBytes);
            // An empty buffer is refused up front so it fails with a format error rather than a
            // reader error.
            if (canonicalBytes.Length == 0)
            {
                throw new ManifestFormatException("manifest is empty");
            }

            // This runs before deserialization because the serializer would keep the last
            // duplicate value and the re-encode check alone would then not show which key was
            // repeated.
            RejectDuplicateKeys(canonicalBytes);

            UpdateManifest manifest;
            try
            {
                // The serializer throws for absent required members and, via
                // JsonUnmappedMemberHandling, for unknown members; both arrive here as
                // JsonException.
                manifest = JsonSerializer.Deserialize<UpdateManifest>(
                               canonicalBytes, StrictReadOptions)
                           ?? throw new ManifestFormatException("manifest deserialized to null");
            }
            catch (JsonException exception)
            {
                throw new ManifestFormatException(
                    "manifest is not a well-formed manifest object: " + exception.Message,
                    exception);
            }

            // The version is checked before the byte comparison so a future schema reports as
            // unsupported instead of as non-canonical.
            if (manifest.SchemaVersion != CurrentSchemaVersion)
            {
                throw new ManifestFormatException(
                    $"unknown critical schemaVersion {manifest.SchemaVersion} " +
                    $"(this build understands {CurrentSchemaVersion})");
            }

            // Required members may be present but empty or null; these checks catch that before
            // re-encoding.
            RejectEmptyIdentityFields(manifest);

            var reencoded = CanonicalBytes(manifest);
            // A byte-for-byte comparison with the re-encoding is what enforces canonical form,
            // covering whitespace, member order, escaping, number spelling, a BOM and trailing
            // bytes in one step.
            if (!reencoded.AsSpan().SequenceEqual(canonicalBytes))
            {
                throw new ManifestFormatException(
                    "manifest bytes are not in canonical form (non-canonical " +
                    "number/escaping/order/whitespace)");
            }

            return manifest;
        }

        /// <summary>
        /// Tracks keys per object so the same name at different depths, such as a key in the root
        /// and in updater, is allowed while a repeat within one object is not.
        /// </summary>
        private static void RejectDuplicateKeys(ReadOnlySpan<byte> utf8)
        {
            // MaxDepth 32 bounds nesting; a deeper document throws JsonException and becomes a
            // format error.
            var reader = new Utf8JsonReader(
                utf8,
                new JsonReaderOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 32 });

            // One key-set per object depth, including the root object.
            var objectKeyStack = new Stack<HashSet<string>>();

            try
            {
                while (reader.Read())
                {
                    switch (reader.TokenType)
                    {
                        case JsonTokenType.StartObject:
                            objectKeyStack.Push(
                                new HashSet<string>(StringComparer.Ordinal));
                            break;
                        case JsonTokenType.EndObject:
                            // The count guard keeps an unbalanced EndObject from throwing on Pop;
                            // a malformed document makes the reader throw regardless.
                            if (objectKeyStack.Count > 0)
                            {
                                objectKeyStack.Pop();
                            }
                            break;
                        case JsonTokenType.PropertyName:
                            var name = reader.GetString() ?? string.Empty;
                            if (objectKeyStack.Count > 0
                                && !objectKeyStack.Peek().Add(name))
                            {
                                throw new ManifestFormatException(
                                    $"duplicate JSON key '{name}' in manifest");
                            }
                            break;
                    }
                }
            }
            catch (JsonException exception)
            {
                throw new ManifestFormatException(
                    "manifest is not well-formed JSON: " + exception.Message, exception);
            }
        }

        // Presence checks beyond what the System.Text.Json contract enforces for a
        // `required` property (which throws only when the member is ABSENT, never when
        // present-but-empty).
        private static void RejectEmptyIdentityFields(UpdateManifest manifest)
        {
            if (string.IsNullOrEmpty(manifest.ProductId))
            {
                throw new ManifestFormatException("productId is required");
            }
            if (string.IsNullOrEmpty(manifest.Flavor))
            {
                throw new ManifestFormatException("flavor is required");
            }
            if (string.IsNullOrEmpty(manifest.Arch))
            {
                throw new ManifestFormatException("arch is required");
            }
            if (string.IsNullOrEmpty(manifest.Channel))
            {
                throw new ManifestFormatException("channel is required");
            }
            if (string.IsNullOrEmpty(manifest.Kind))
            {
                throw new ManifestFormatException("kind is required");
            }
            if (string.IsNullOrEmpty(manifest.Version))
            {
                throw new ManifestFormatException("version is required");
            }
            if (string.IsNullOrEmpty(manifest.ArtifactUrl))
            {
                throw new ManifestFormatException("artifactUrl is required");
            }
            if (string.IsNullOrEmpty(manifest.ArtifactSha256))
            {
                throw new ManifestFormatException("artifactSha256 is required");
            }
            if (string.IsNullOrEmpty(manifest.KeyId))
            {
                throw new ManifestFormatException("keyId is required");
            }
            if (manifest.Updater is null)
            {
                throw new ManifestFormatException("updater is required");
            }
        }
    }
}
