using System;
using System.Collections.Generic;
using System.IO;
using Alnerio.Update.Contracts;
using Alnerio.UpdateSigning;
using Alnerio.Updater.Hosting;

namespace Alnerio.Updater.Pipeline;

/// <summary>
/// Owns the PRIVATE staging directory: the pipeline's copy of the bytes it verifies and
/// stages. The located staging tree may be rewritten after it was located; copying the
/// manifest and artifact into a private directory and re-verifying the COPIED manifest
/// (<c>ManifestSigner.Verify</c>) means later steps read bytes that can no longer change
/// underneath them.
/// </summary>
public static class PrivateStagingCopy
{
    private const string ManifestFileName = "manifest.json";

    /// <summary>
    /// Copies <paramref name="located"/>'s signed manifest and its artifact into a FRESH
    /// randomly named subdirectory under <paramref name="workRoot"/>, wiping
    /// <paramref name="workRoot"/>'s prior contents first. Re-verifies the copied manifest's
    /// signature and checks that its update id, artifact hash and artifact length still match
    /// what was located. Returns a NEW <see cref="LocatedUpdate"/> whose <c>ArtifactPath</c>
    /// points at the private copy; the caller should <see cref="Discard"/> it once the staged
    /// bytes are no longer needed (best effort, never throws).
    /// </summary>
    public static LocatedUpdate Create(LocatedUpdate located, string updateId, string workRoot, IReadOnlyCollection<TrustedUpdateKey> trustedKeys)
    {
        ArgumentNullException.ThrowIfNull(located);
        ArgumentException.ThrowIfNullOrWhiteSpace(updateId);
        ArgumentException.ThrowIfNullOrWhiteSpace(workRoot);

        // Ensured before wiping, so the stale-entry loop below always has a directory to
        // enumerate.
        SafeFileAccess.EnsurePrivateDirectory(workRoot);
        // Every earlier copy is deleted, including one another caller has not discarded yet; only
        // one private copy lives under workRoot at a time.
        foreach (var stale in Directory.EnumerateFileSystemEntries(workRoot))
        {
            DeleteEntry(stale);
        }

        // A fresh random name means a leftover entry that survived the wipe can never be mistaken
        // for this copy.
        var copyDir = Path.Combine(workRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(copyDir);

        var copiedManifestPath = Path.Combine(copyDir, ManifestFileName);
        // The manifest copy is capped at 256 KiB, the same limit the locator uses when it first
        // reads it.
        SafeFileAccess.CopyNoFollow(Path.Combine(located.StagingDir, ManifestFileName), copiedManifestPath, 256 * 1024);
        SignedManifest copiedSigned;
        try
        {
            copiedSigned = SignedManifest.FromJson(File.ReadAllText(copiedManifestPath));
        }
        catch (ManifestFormatException ex)
        {
            throw new InvalidDataException("staged manifest changed and no longer parses: " + ex.Message);
        }

        // The copy, not the located file, is verified, because the located file may have been
        // rewritten since it was located.
        var copiedVerification = ManifestSigner.Verify(copiedSigned, trustedKeys);
        if (!copiedVerification.IsValid || copiedVerification.Manifest is null)
        {
            throw new InvalidDataException("staged manifest no longer verifies: " + copiedVerification.Reason);
        }

        var copiedManifest = copiedVerification.Manifest;
        // Id, hash and length must all match what was located; a validly signed but different
        // manifest dropped in between is refused.
        if (
            !string.Equals(UpdateIdConventions.Compute(copiedManifest), updateId, StringComparison.Ordinal)
            || !string.Equals(copiedManifest.ArtifactSha256, located.Manifest.ArtifactSha256, StringComparison.Ordinal)
            || copiedManifest.ArtifactLength != located.Manifest.ArtifactLength)
        {
            throw new InvalidDataException("staged manifest changed between locate and copy");
        }

        var copiedArtifactPath = Path.Combine(copyDir, StagedUpdateLocator.ArtifactFileName(copiedManifest));
        // The artifact is copied only after the copied manifest is accepted, and its length is
        // capped by that manifest's declared length.
        SafeFileAccess.CopyNoFollow(located.ArtifactPath, copiedArtifactPath, copiedManifest.ArtifactLength);
        // StagingDir still names the original staging directory; only ArtifactPath points into the
        // private copy.
        return new LocatedUpdate(copiedSigned, copiedManifest, copiedArtifactPath, located.StagingDir);
    }

    /// <summary>Best-effort removal of one <see cref="Create"/>'s private copy — never throws.</summary>
    public static void Discard(LocatedUpdate? privateCopy)
    {
        if (privateCopy is null)
        {
            return;
        }
        // `Create`'s copy always nests the artifact file directly under its own
        // Guid-named subdirectory of `workRoot` — discard THAT subdirectory, never
        // anything else under `workRoot` itself.
        var copyDir = Path.GetDirectoryName(privateCopy.ArtifactPath);
        // A bare file name with no directory part gives null and nothing is deleted.
        if (copyDir is null)
        {
            return;
        }
        try
        {
            DeleteEntry(copyDir);
        }
        catch (IOException)
        { }
        catch (UnauthorizedAccessException)
        { }
    }

    private static void DeleteEntry(string path)
    {
        // A directory is removed with all its contents; anything else is treated as a file.
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
        }
        else
        {
            File.Delete(path);
        }
    }
}
