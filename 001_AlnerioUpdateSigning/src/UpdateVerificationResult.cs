/*
 * Records the outcome of checking an update manifest: Valid carries the manifest with no reason,
 * and Invalid carries a reason with no manifest.
 */
using Alnerio.Update.Contracts;

namespace Alnerio.UpdateSigning;

public sealed record UpdateVerificationResult(bool IsValid, UpdateManifest? Manifest, string? Reason)
{
    public static UpdateVerificationResult Valid(UpdateManifest manifest)
    {
        return new UpdateVerificationResult(true, manifest, null);
    }

    public static UpdateVerificationResult Invalid(string reason)
    {
        return new UpdateVerificationResult(false, null, reason);
    }
}
