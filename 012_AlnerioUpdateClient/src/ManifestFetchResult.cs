using Alnerio.Update.Contracts;

namespace Alnerio.Update.Client;

/// <summary>
/// The outcome of a verified manifest fetch. <see cref="Signed"/> is the
/// envelope exec-apply consumes via <c>--manifest</c>; <see cref="Manifest"/>
/// is the extracted unsigned payload the client inspected. Never partially
/// valid: either both are set or <see cref="RejectionReason"/> is set.
/// </summary>
public sealed record ManifestFetchResult(
    UpdateManifest? Manifest,
    SignedManifest? Signed,
    string? RejectionReason)
{
    /// <summary>
    /// A result counts as accepted only when both parts are set; Ok and Rejected are the sole
    /// factories that keep that pairing.
    /// </summary>
    public bool Accepted => Manifest is not null && Signed is not null;

    public static ManifestFetchResult Ok(UpdateManifest manifest, SignedManifest signed) =>
        new(manifest, signed, null);

    public static ManifestFetchResult Rejected(string reason) =>
        new(null, null, reason);
}
