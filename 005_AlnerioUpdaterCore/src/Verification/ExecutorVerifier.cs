using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Alnerio.Update.Contracts;
using Alnerio.UpdateSigning;

namespace Alnerio.Updater.Core.Verification;

/// <summary>
/// One verdict from <see cref="ExecutorVerifier.Verify"/>. The static factories
/// build the valid verdict (carrying the verified manifest) and the invalid
/// verdict (carrying the reason).
/// </summary>
public sealed record ExecutorVerificationResult(
    bool IsValid,
    UpdateManifest? Manifest,
    string? Reason)
{
    public static ExecutorVerificationResult Valid(UpdateManifest manifest) => new(true, manifest, null);

    public static ExecutorVerificationResult Invalid(string reason) => new(false, null, reason);
}

/// <summary>
/// The privileged-executor verification port. Verification order is normative:
///
/// <list type="number">
///   <item>request privileged-authority rejection (path/authority-injection check)</item>
///   <item>updateId shape safety</item>
///   <item>trust + canonical signature (<c>ManifestSigner.Verify</c>)</item>
///   <item>product / flavor / arch match</item>
///   <item>manifest expiry ("now" injectable via parameter)</item>
///   <item>anti-replay check: <c>manifest.ReleaseSequence &gt; highestAppliedSequence</c></item>
///   <item>release floor and forward-jump bounds</item>
///   <item>existing-artifact length + in-streamed SHA256</item>
/// </list>
///
/// <para>
/// The privileged executor builds the verification call from CLI args plus its
/// own installer-owned config. Privileged paths such as the install path or
/// the backup path are NOT call parameters, so a mutable value in the request
/// can never repoint privileged authority.
/// </para>
/// </summary>
public static partial class ExecutorVerifier
{
    /// <summary>
    /// Tightened updateId allowlist: starts with an alphanumeric, then
    /// alphanumeric / <c>.</c> / <c>_</c> / <c>-</c>, length-bounded 1..128.
    /// This rejects any path-component shape (<c>..\..\..\Windows\...</c>,
    /// <c>subdir/..</c>, <c>\\UNC</c>, <c>C:...</c>, leading dot/underscore/dash).
    /// Used in conjunction with the string <c>Contains("..")</c> check in
    /// <see cref="Verify"/>.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,127}$", RegexOptions.CultureInvariant)]
    private static partial Regex UpdateIdRegex();

    /// <summary>
    /// Verifies a signed manifest together with its staged artifact bytes
    /// against the executor's anti-replay watermark. The signed manifest is the
    /// canonical surface; the artifact's length and SHA256 must match the
    /// fields inside the verified manifest so a staged artifact can only
    /// authorize what was actually signed.
    /// </summary>
    /// <param name="request">
    /// The CLI-supplied update request. <c>installPath</c>, <c>serviceName</c>,
    /// <c>backupPath</c>, <c>stagingPath</c> and <c>healthCheckUrl</c> are
    /// privileged authority and are rejected when present; <c>updateId</c> is
    /// validated for shape before any further work.
    /// </param>
    /// <param name="signedManifest">
    /// The wrapped <see cref="SignedManifest"/> the executor read, checked by
    /// <c>ManifestSigner.Verify</c> against the pinned keys.
    /// </param>
    /// <param name="artifactPath">
    /// Path of the exact artifact selected by the verified signed manifest
    /// (e.g. <c>{workRoot}\{version}\full.nupkg</c>). Missing artifact or a
    /// length / SHA256 mismatch is <c>Invalid</c> even when the signature
    /// checks out — a manifest may author the wrong artifact.
    /// </param>
    /// <param name="config">
    /// Installer-owned configuration: product id, flavor, arch, service name,
    /// install root, and pinned <see cref="TrustedUpdateKey"/>s.
    /// </param>
    /// <param name="highestAppliedSequence">
    /// The local anti-replay watermark. The next verified manifest's
    /// <c>ReleaseSequence</c> must be strictly greater.
    /// </param>
    /// <param name="now">
    /// Optional "now" injection so tests can drive expiry boundaries without
    /// mutating the system clock. Production callers leave it null and the
    /// verifier defaults to <see cref="DateTimeOffset.UtcNow"/>.
    /// </param>
    public static ExecutorVerificationResult Verify(
        UpdateRequest request,
        SignedManifest signedManifest,
        string artifactPath,
        InstallerOwnedConfig config,
        long highestAppliedSequence,
        DateTimeOffset? now = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(signedManifest);
        ArgumentNullException.ThrowIfNull(config);

        var injected = FindInjectedAuthority(request);
        if (injected is not null)
        {
            return ExecutorVerificationResult.Invalid(
                $"request supplied privileged authority '{injected}' — rejected as path/authority-injection; the executor takes install path / service name / backup path from installer-owned config only");
        }

        if (string.IsNullOrEmpty(request.UpdateId) ||
            request.UpdateId.Contains("..", StringComparison.Ordinal) ||
            !UpdateIdRegex().IsMatch(request.UpdateId))
        {
            return ExecutorVerificationResult.Invalid(
                $"request updateId '{request.UpdateId}' is not a safe token (alphanumeric start, [A-Za-z0-9._-], no path separators, no '..', 1..128 chars)");
        }

        // Mutable install/staging/health-check values are intentionally NOT
        // echoed in verdict reasons; only the offending field name is reported.

        var verification = ManifestSigner.Verify(signedManifest, config.TrustedKeys);
        if (!verification.IsValid || verification.Manifest is null)
        {
            return ExecutorVerificationResult.Invalid($"signed manifest failed verification: {verification.Reason}");
        }

        var manifest = verification.Manifest;

        if (!string.Equals(manifest.ProductId, config.ProductId, StringComparison.Ordinal))
        {
            return ExecutorVerificationResult.Invalid(
                $"product mismatch: manifest '{manifest.ProductId}' vs installed '{config.ProductId}'");
        }
        if (!string.Equals(manifest.Flavor, config.Flavor, StringComparison.Ordinal))
        {
            return ExecutorVerificationResult.Invalid(
                $"flavor mismatch: manifest '{manifest.Flavor}' vs installed '{config.Flavor}'");
        }
        if (!string.Equals(manifest.Arch, config.Arch, StringComparison.Ordinal))
        {
            return ExecutorVerificationResult.Invalid(
                $"arch mismatch: manifest '{manifest.Arch}' vs installed '{config.Arch}'");
        }

        var reference = now ?? DateTimeOffset.UtcNow;
        if (manifest.ExpiresAt is not { } expiresAt)
        {
            // Fail closed: MUST NOT treat a null/absent ExpiresAt as "never
            // expires". The reason names the fail-closed ID
            // (MANIFEST_NO_EXPIRY) so greps over the verdict catch the rejection.
            return ExecutorVerificationResult.Invalid(
                $"MANIFEST_NO_EXPIRY: manifest seq {manifest.ReleaseSequence} carries no expiresAt");
        }
        if (expiresAt <= reference)
        {
            return ExecutorVerificationResult.Invalid(
                $"manifest expired at {expiresAt:o}");
        }

        // Anti-replay: require strictly greater than the highest applied
        // sequence. Equal-sequence replay is Invalid; same sequence with a
        // different manifest hash is still Invalid (no per-hash distinction at
        // this consumer).
        if (manifest.ReleaseSequence <= highestAppliedSequence)
        {
            return ExecutorVerificationResult.Invalid(
                $"anti-downgrade: manifest release sequence {manifest.ReleaseSequence} " +
                $"is not newer than highest applied {highestAppliedSequence}");
        }

        // Rollback floor: a manifest at or below the floor derived from the
        // local watermark is a downgrade attempt. No build evidence is supplied
        // at this consumer.
        if (Alnerio.Update.Contracts.ReleaseSequencePolicy.IsAtOrBelowFloor(
                manifest.ReleaseSequence,
                highestAppliedSequence,
                null))
        {
            return ExecutorVerificationResult.Invalid(
                $"MANIFEST_OLDER_THAN_BUILD: manifest release sequence {manifest.ReleaseSequence} is at or " +
                $"below this build's release floor {Alnerio.Update.Contracts.ReleaseSequencePolicy.RollbackFloor(highestAppliedSequence, null)}");
        }

        // Forward-jump cap: a manifest that jumps too far beyond the highest
        // applied sequence is rejected, catching a near-overflow sequence that
        // the local watermark alone would accept.
        if (!Alnerio.Update.Contracts.ReleaseSequencePolicy.IsWithinForwardJump(
                manifest.ReleaseSequence, highestAppliedSequence, null))
        {
            return ExecutorVerificationResult.Invalid(
                $"release sequence {manifest.ReleaseSequence} jumps too far ahead of " +
                $"highest applied {highestAppliedSequence} " +
                $"(max accepted {Alnerio.Update.Contracts.ReleaseSequencePolicy.MaxAcceptable(highestAppliedSequence, null)})");
        }

        var artifactResult = VerifyArtifact(artifactPath, manifest);
        if (artifactResult is not null)
        {
            return artifactResult;
        }

        return ExecutorVerificationResult.Valid(manifest);
    }

    private static string? FindInjectedAuthority(UpdateRequest request)
    {
        if (request.InstallPath is not null) return "installPath";
        if (request.ServiceName is not null) return "serviceName";
        if (request.BackupPath is not null) return "backupPath";
        if (request.StagingPath is not null) return "stagingPath";
        if (request.HealthCheckUrl is not null) return "healthCheckUrl";
        return null;
    }

    private static ExecutorVerificationResult? VerifyArtifact(string artifactPath, UpdateManifest manifest)
    {
        if (string.IsNullOrEmpty(artifactPath) || !File.Exists(artifactPath))
        {
            return ExecutorVerificationResult.Invalid(
                $"artifact not found at staged path '{artifactPath}'");
        }

        long actualLength = new FileInfo(artifactPath).Length;
        if (actualLength != manifest.ArtifactLength)
        {
            return ExecutorVerificationResult.Invalid(
                $"artifact length mismatch: staged file is {actualLength} bytes vs manifest {manifest.ArtifactLength}");
        }

        string computed;
        // Stream the staged artifact through SHA256 instead of File.ReadAllBytes.
        // ArtifactLength was checked first (cheap kill); the SHA256 hash is the
        // load-bearing comparison.
        using (var stream = File.OpenRead(artifactPath))
        {
            computed = Convert.ToHexStringLower(SHA256.HashData(stream));
        }
        if (!string.Equals(computed, manifest.ArtifactSha256, StringComparison.Ordinal))
        {
            return ExecutorVerificationResult.Invalid(
                "artifact sha256 mismatch: computed " + computed + " vs manifest " + manifest.ArtifactSha256);
        }

        return null;
    }
}

/// <summary>
/// Installer-owned configuration the executor pins to from its own elevated
/// surface.
/// </summary>
public sealed record InstallerOwnedConfig
{
    /// <summary>
    /// Installed-product identity (manifest's <c>ProductId</c> matches). The
    /// executor never accepts a manifest whose product id differs from this one.
    /// </summary>
    public required string ProductId { get; init; }

    /// <summary>Installed-product flavor (manifest's <c>Flavor</c> matches).</summary>
    public required string Flavor { get; init; }

    /// <summary>Installed-product architecture (manifest's <c>Arch</c> matches).</summary>
    public required string Arch { get; init; }

    /// <summary>Installed service name; never sourced from the request.</summary>
    public required string ServiceName { get; init; }

    /// <summary>
    /// Filesystem root of the installed product.
    /// </summary>
    public required string InstallRoot { get; init; }

    /// <summary>The executor's pinned trusted-key set; never sourced from an endpoint response.</summary>
    public required IReadOnlyList<TrustedUpdateKey> TrustedKeys { get; init; }

    /// <summary>
    /// Recovery keys; defaults to the production recovery anchors.
    /// </summary>
    public IReadOnlyList<TrustedUpdateKey> RecoveryKeys { get; init; } = UpdateTrustAnchors.ProductionRecoveryKeys;
}

/// <summary>
/// The CLI-supplied update request. Unknown JSON members are refused. Only
/// <see cref="UpdateId"/> is accepted; the remaining fields exist so a request
/// that names privileged authority can be detected and rejected.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record UpdateRequest
{
    [JsonPropertyName("updateId")]
    public required string UpdateId { get; init; }

    [JsonPropertyName("installPath")]
    public string? InstallPath { get; init; }

    [JsonPropertyName("serviceName")]
    public string? ServiceName { get; init; }

    [JsonPropertyName("backupPath")]
    public string? BackupPath { get; init; }

    [JsonPropertyName("stagingPath")]
    public string? StagingPath { get; init; }

    [JsonPropertyName("healthCheckUrl")]
    public string? HealthCheckUrl { get; init; }
}
