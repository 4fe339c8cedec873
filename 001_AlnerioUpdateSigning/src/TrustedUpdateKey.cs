namespace Alnerio.UpdateSigning;

/// <summary>
/// One release key the caller trusts to have signed an update manifest.
/// </summary>
public sealed record TrustedUpdateKey(string KeyId, byte[] PublicKey)
{
    /// <summary>
    /// Creates a trusted key whose KeyId is derived from the public key.
    /// </summary>
    public static TrustedUpdateKey FromPublicKey(byte[] publicKey) =>
        new(ManifestSigner.DeriveKeyId(publicKey), publicKey);
}
