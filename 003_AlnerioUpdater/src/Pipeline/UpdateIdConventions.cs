using System;
using System.Globalization;
using Alnerio.Update.Contracts;

namespace Alnerio.Updater.Pipeline;

/// <summary>
/// The update id the pipeline is keyed by, derived in ONE place from manifest content the
/// signature already covers: `{productId}-{version}-seq{releaseSequence}`. A pure value
/// transform with no knowledge of the filesystem.
/// </summary>
public static class UpdateIdConventions
{
    public static string Compute(string productId, string version, long releaseSequence)
        => $"{productId}-{version}-seq{releaseSequence}";

    public static string Compute(UpdateManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        return Compute(manifest.ProductId, manifest.Version, manifest.ReleaseSequence);
    }

    /// <summary>
    /// Recovers the release-sequence half of <see cref="Compute(string, string, long)"/>'s
    /// shape WITHOUT re-deriving its productId/version halves: a productId or version may
    /// itself contain literal `-seq` substrings, so this takes the LAST `-seq` occurrence.
    /// A non-numeric tail, a non-canonical shape, or a null/empty id all parse as 0.
    /// </summary>
    public static long TryParseSequence(string? updateId)
    {
        if (string.IsNullOrEmpty(updateId))
        {
            return 0;
        }
        var suffixIndex = updateId.LastIndexOf("-seq", StringComparison.Ordinal);
        // NumberStyles.None refuses signs, spaces and separators, so "-seq-3" or "-seq 3" parse as
        // 0, and so does a value too large for a long.
        return suffixIndex < 0
            || !long.TryParse(updateId.AsSpan(suffixIndex + "-seq".Length), NumberStyles.None, CultureInfo.InvariantCulture, out var sequence)
                ? 0
                : sequence;
    }
}
