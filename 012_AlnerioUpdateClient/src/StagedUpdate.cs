using Alnerio.Update.Contracts;

namespace Alnerio.Update.Client;

/// <summary>
/// A verified update ready to hand to the hook-script and its trigger: the parsed manifest,
/// its signed envelope, and the directory the manifest, artifact and signature were downloaded
/// into. Immutable snapshot — every field is set at stage time.
/// </summary>
public sealed record StagedUpdate(
    UpdateManifest Manifest,
    SignedManifest Signed,
    string StagingDir,
    string ArtifactPath,
    string SignedManifestPath);
