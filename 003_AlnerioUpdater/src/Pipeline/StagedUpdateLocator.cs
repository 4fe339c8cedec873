using System;
using System.Collections.Generic;
using System.IO;
using Alnerio.Update.Contracts;
using Alnerio.UpdateSigning;
using Alnerio.Updater.Hosting;

namespace Alnerio.Updater.Pipeline;

/// <summary>
/// The fixed staging convention: `{StagingRoot}/{someDir}/manifest.json` (the
/// `SignedManifest` envelope) plus the artifact at `{manifest.ArtifactUrl}`'s file-name
/// component in the SAME directory. <see cref="Locate"/> returns the first directory whose
/// manifest verifies against the trusted keys, whose computed update id matches the
/// requested one, and whose artifact file exists.
/// </summary>
public sealed class StagedUpdateLocator
{
    private const string SignedManifestFileName = "manifest.json";

    private readonly string _stagingRoot;
    private readonly Func<IReadOnlyCollection<TrustedUpdateKey>> _trustedKeys;

    public StagedUpdateLocator(string stagingRoot, IReadOnlyCollection<TrustedUpdateKey> trustedKeys)
        : this(stagingRoot, () => trustedKeys ?? Array.Empty<TrustedUpdateKey>())
    { }

    /// <summary>
    /// The <see cref="TrustedUpdateKey"/> set is read FRESH on EVERY <see cref="Locate"/> call via
    /// this delegate rather than captured once at construction, so a key set that changes over
    /// the locator's lifetime is visible to the next call.
    /// </summary>
    public StagedUpdateLocator(string stagingRoot, Func<IReadOnlyCollection<TrustedUpdateKey>> trustedKeys)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingRoot);
        // Normalized ONCE, so every `ArtifactPath`/`StagingDir` this returns is always one
        // canonical spelling regardless of how the caller wrote the config value.
        _stagingRoot = Path.GetFullPath(stagingRoot);
        _trustedKeys = trustedKeys ?? throw new ArgumentNullException(nameof(trustedKeys));
    }

    /// <summary>
    /// Scans the directories under the staging root and returns the first valid signed-manifest
    /// package whose <see cref="UpdateIdConventions.Compute(UpdateManifest)"/> matches
    /// <paramref name="updateId"/>, or null when there is none (including when there is no
    /// staging root at all — nothing has been published yet).
    /// </summary>
    public LocatedUpdate? Locate(string updateId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(updateId);
        if (!Directory.Exists(_stagingRoot))
        {
            return null;
        }

        // Read once per call, so every directory in one scan is checked against the same key set.
        var trustedKeys = _trustedKeys();
        foreach (var directory in Directory.EnumerateDirectories(_stagingRoot))
        {
            // A reparse point (junction/symlink) named like a publish directory is never
            // followed. Skipped before any child is opened at all.
            if (new DirectoryInfo(directory).Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                continue;
            }
            var manifestPath = Path.Combine(directory, SignedManifestFileName);
            if (!File.Exists(manifestPath))
            {
                continue;
            }

            SignedManifest signed;
            try
            {
                // Read with the same 256 KiB cap and link-refusing reader the private copy uses.
                signed = SignedManifest.FromJson(SafeFileAccess.ReadAllTextNoFollow(manifestPath, 256 * 1024));
            }
            catch (Exception ex) when (ex is ManifestFormatException or IOException or UnauthorizedAccessException)
            {
                continue; // not one of our manifests — skip rather than fail.
            }

            var verification = ManifestSigner.Verify(signed, trustedKeys);
            if (!verification.IsValid || verification.Manifest is null)
            {
                continue; // a present-but-unverifiable manifest is simply not offered.
            }

            var manifest = verification.Manifest;
            if (!string.Equals(UpdateIdConventions.Compute(manifest), updateId, StringComparison.Ordinal))
            {
                continue;
            }

            // The artifact name comes from the verified manifest, so a file planted under another
            // name is never picked.
            var artifactPath = Path.Combine(directory, ArtifactFileName(manifest));
            // A verified manifest whose artifact is still missing is skipped, and scanning
            // continues with later directories.
            if (File.Exists(artifactPath))
            {
                return new LocatedUpdate(signed, manifest, artifactPath, directory);
            }
        }

        return null;
    }

    /// <summary>
    /// The artifact's file name, read from its manifest's URL — the fixed publish
    /// convention; falls back to a fixed name only if the URL has no usable file-name
    /// component at all.
    /// </summary>
    internal static string ArtifactFileName(UpdateManifest manifest)
    {
        if (Uri.TryCreate(manifest.ArtifactUrl, UriKind.Absolute, out var uri))
        {
            // Only the URL's last path segment is used, so query strings and directory parts never
            // reach the local path.
            var fileName = Path.GetFileName(uri.AbsolutePath);
            if (!string.IsNullOrEmpty(fileName))
            {
                return fileName;
            }
        }
        // A relative URL, or one ending in a slash, falls back to this fixed name.
        return "artifact.bin";
    }
}
