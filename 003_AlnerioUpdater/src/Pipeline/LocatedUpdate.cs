using Alnerio.Update.Contracts;

namespace Alnerio.Updater.Pipeline;

/// <summary>
/// A verified signed manifest together with the path of its artifact and the staging
/// directory it was found in.
/// </summary>
public sealed record LocatedUpdate(SignedManifest Signed, UpdateManifest Manifest, string ArtifactPath, string StagingDir);
