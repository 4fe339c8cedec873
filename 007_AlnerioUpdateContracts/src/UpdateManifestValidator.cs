/*
 * Checks the field values of a manifest that has already been parsed. Each broken rule adds a
 * message to a list, and the list becomes one result at the end, so a single call reports every
 * problem together. Format rules use generated regular expressions, and flavor, kind and
 * architecture membership is delegated to their helper types. Both download URLs go through the
 * URL policy class: https to any host, or http only when the host matches a fixed list of loopback
 * names. The limits class holds transport ceilings; the base64 limit follows from the payload
 * limit, since 131,072 bytes need 43,691 groups of four characters, which is 174,764.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Alnerio.Update.Contracts
{
    /// <summary>
    /// Field-level validation of an already-parsed manifest. Collects every violation
    /// rather than stopping at the first.
    /// </summary>
    public static partial class UpdateManifestValidator
    {
        /// <summary>
        /// Upper bound on artifact and updater sizes in bytes (4 GiB).
        /// </summary>
        public const long MaxArtifactBytes = 4_294_967_296;

        /// <summary>Maximum channel name length.</summary>
        public const int MaxChannelLength = 32;

        /// <summary>
        /// Only a null manifest throws; every other failed check appends a message and the method
        /// goes on to the next check.
        /// </summary>
        public static ManifestValidationResult Validate(UpdateManifest manifest)
        {
            ArgumentNullException.ThrowIfNull(manifest);

            var violations = new List<string>();

            // The null test comes first because Regex.IsMatch throws on a null input, and Validate
            // can be called on a manifest that was built in code rather than through Parse.
            if (manifest.ProductId is null || !ProductIdRegex().IsMatch(manifest.ProductId))
            {
                violations.Add(
                    $"productId '{manifest.ProductId}' must match ^[a-z0-9][a-z0-9-]{{1,63}}$");
            }
            if (!ManifestFlavors.IsKnown(manifest.Flavor))
            {
                violations.Add(
                    $"flavor '{manifest.Flavor}' is not one of: server, allinone");
            }
            if (!UpdateKinds.IsKnown(manifest.Kind))
            {
                violations.Add(
                    $"kind '{manifest.Kind}' is not one of: security, patch, feature");
            }
            // Length counts UTF-16 chars, so a 32-char channel passes and a 33-char one fails.
            if (string.IsNullOrEmpty(manifest.Channel) || manifest.Channel.Length > MaxChannelLength)
            {
                violations.Add(
                    $"channel must be non-empty and <= {MaxChannelLength} chars");
            }
            if (!ManifestArchitectures.IsKnown(manifest.Arch))
            {
                violations.Add(
                    $"arch '{manifest.Arch}' is not one of: x64, arm64");
            }

            if (manifest.Version is null || !SemVerRegex().IsMatch(manifest.Version))
            {
                violations.Add($"version '{manifest.Version}' is not a valid semver");
            }
            // Only the updater's version is checked here; its remaining fields are checked in the
            // null-or-not block further down.
            if (manifest.Updater is not null)
            {
                if (manifest.Updater.Version is null
                    || !SemVerRegex().IsMatch(manifest.Updater.Version))
                {
                    violations.Add($"updater.version '{manifest.Updater?.Version}' is not a valid semver");
                }
            }
            if (manifest.ReleaseSequence <= 0)
            {
                violations.Add(
                    $"releaseSequence must be > 0 (was {manifest.ReleaseSequence})");
            }
            // The range is inclusive at both ends: exactly 4,294,967,296 passes, 4,294,967,297
            // fails, and 0 fails. The values are long, so the comparison cannot overflow.
            if (manifest.ArtifactLength <= 0 || manifest.ArtifactLength > MaxArtifactBytes)
            {
                violations.Add(
                    $"artifactLength must be in 1..{MaxArtifactBytes} " +
                    $"(was {manifest.ArtifactLength})");
            }
            if (manifest.ArtifactSha256 is null
                || !Sha256Regex().IsMatch(manifest.ArtifactSha256))
            {
                violations.Add(
                    $"artifactSha256 '{manifest.ArtifactSha256}' must match ^[0-9a-f]{{64}}$");
            }
            if (!UpdateUrlPolicy.IsAcceptable(manifest.ArtifactUrl))
            {
                violations.Add(
                    $"artifactUrl '{manifest.ArtifactUrl}' must be an absolute https:// URI " +
                    $"(http:// allowed only to a loopback host)");
            }
            if (manifest.Updater is null)
            {
                violations.Add("updater is required");
            }
            else
            {
                var updater = manifest.Updater;
                if (updater.Length <= 0 || updater.Length > MaxArtifactBytes)
                {
                    violations.Add(
                        $"updater.length must be in 1..{MaxArtifactBytes} (was {updater.Length})");
                }
                if (updater.Sha256 is null || !Sha256Regex().IsMatch(updater.Sha256))
                {
                    violations.Add(
                        $"updater.sha256 '{updater.Sha256}' must match ^[0-9a-f]{{64}}$");
                }
                if (!UpdateUrlPolicy.IsAcceptable(updater.Url))
                {
                    violations.Add(
                        $"updater.url '{updater.Url}' must be an absolute https:// URI " +
                        $"(http:// allowed only to a loopback host)");
                }
                if (updater.MinProtocol < 1)
                {
                    violations.Add($"minProtocol must be >= 1 (was {updater.MinProtocol})");
                }
            }

            // The check is on the offset, not the instant, so a timestamp written with a +02:00
            // offset is refused even if it names the same moment as a UTC one.
            if (manifest.PublishedAt.Offset != TimeSpan.Zero)
            {
                violations.Add(
                    $"publishedAt must be a UTC timestamp (offset was {manifest.PublishedAt.Offset})");
            }
            // DateTimeOffset compares instants, so an expiry equal to the publish time fails. A
            // null expiry skips this check entirely.
            if (manifest.ExpiresAt is { } expiresAt && expiresAt <= manifest.PublishedAt)
            {
                violations.Add(
                    $"expiresAt ({expiresAt:O}) must be after publishedAt ({manifest.PublishedAt:O})");
            }

            return ManifestValidationResult.FromViolations(violations);
        }

        /// <summary>
        /// Anchored at both ends, with a letter or digit first, so valid ids are 2 to 64 chars
        /// long. "a" fails and "-abc" fails.
        /// </summary>
        [GeneratedRegex("^[a-z0-9][a-z0-9-]{1,63}$", RegexOptions.CultureInvariant)]
        private static partial Regex ProductIdRegex();

        /// <summary>
        /// Only lowercase hex is accepted, so an uppercase digest of the right length is refused.
        /// </summary>
        [GeneratedRegex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant)]
        private static partial Regex Sha256Regex();

        /// <summary>
        /// Follows the semver grammar, and numeric parts may not have leading zeros. "01.2.3"
        /// fails, while "1.2.3-beta.1+build.5" passes.
        /// </summary>
        [GeneratedRegex(
            @"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)" +
            @"(?:-((?:0|[1-9]\d*|\d*[a-zA-Z-][0-9a-zA-Z-]*)" +
            @"(?:\.(?:0|[1-9]\d*|\d*[a-zA-Z-][0-9a-zA-Z-]*))*))?" +
            @"(?:\+([0-9a-zA-Z-]+(?:\.[0-9a-zA-Z-]+)*))?$",
            RegexOptions.CultureInvariant)]
        private static partial Regex SemVerRegex();
    }

    /// <summary>
    /// Download URL policy: absolute URI, either https (any host) or http to a loopback
    /// host (testing only).
    /// </summary>
    public static class UpdateUrlPolicy
    {
        /// <summary>
        /// These entries are compared against Uri.Host, so both the bracketed and the bare IPv6
        /// loopback spellings are listed.
        /// </summary>
        private static readonly string[] LoopbackHosts =
        [
            "localhost", "127.0.0.1", "::1", "[::1]"
        ];

        public static bool IsAcceptable(string url)
        {
            // TryCreate returns false for null or relative strings, so such input is rejected
            // instead of throwing.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return false;
            }

            if (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
            {
                return true;
            }

            return string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.Ordinal)
                && IsLoopbackHost(uri);
        }

        public static bool IsLoopbackHost(Uri uri)
        {
            ArgumentNullException.ThrowIfNull(uri);
            var host = uri.Host;
            foreach (var loopback in LoopbackHosts)
            {
                if (string.Equals(host, loopback, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>Shared envelope/manifest transport ceilings.</summary>
    public static class ManifestLimits
    {
        /// <summary>Maximum decoded canonical manifest payload body size.</summary>
        public const int MaxPayloadBytes = 131_072;

        /// <summary>Maximum decoded release-feed envelope bytes.</summary>
        public const int MaxEnvelopeBytes = 262_144;

        /// <summary>Maximum payloadBase64 characters for a <see cref="MaxPayloadBytes"/> canonical body.</summary>
        public const int MaxPayloadBase64Chars = 174_764;
    }
}
