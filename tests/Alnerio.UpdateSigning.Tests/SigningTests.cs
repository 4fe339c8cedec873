/*
 * Round-trips update manifests and key sets through ManifestSigner, KeySetSigner and
 * TrustedKeySetStore and checks which inputs verify. Manifest builds one fixed manifest that
 * differs only in its expiry, so each refusal in the first test comes from a single change: the
 * signing key, the payload bytes or the expiry. The second test has a recovery key sign a set of
 * release keys and adopts it through a store in a temporary folder. It then verifies a
 * release-signed manifest against the store's effective keys.
 */
using System.Text;
using Alnerio.Update.Contracts;
using Alnerio.UpdateSigning;

namespace Alnerio.UpdateSigning.Tests;

public class SigningTests
{
    /// <summary>
    /// Publication time shared by every manifest here, so each expiry is given as an offset from
    /// it.
    /// </summary>
    private static readonly DateTimeOffset Published = new(2026, 1, 10, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds the same server x64 patch manifest every time and varies only expiresAt, so callers
    /// get a valid or an already-expired manifest from one template.
    /// </summary>
    private static UpdateManifest Manifest(DateTimeOffset? expiresAt) => new()
    {
        SchemaVersion = 1,
        ProductId = UpdateTrustAnchors.ProductId,
        Flavor = ManifestFlavors.Server,
        Arch = ManifestArchitectures.X64,
        Channel = "stable",
        Kind = UpdateKinds.Patch,
        ReleaseSequence = 7,
        Version = "1.2.3",
        ArtifactUrl = "https://updates.example.invalid/1.2.3/full.zip",
        ArtifactLength = 1024,
        ArtifactSha256 = new string('a', 64),
        Updater = new UpdaterInfo
        {
            Url = "https://updates.example.invalid/updater.zip",
            Length = 512,
            Sha256 = new string('b', 64),
            Version = "1.0.0",
            MinProtocol = 1,
        },
        PublishedAt = Published,
        ExpiresAt = expiresAt,
        KeyId = "",
    };

    [Fact]
    public void Signed_manifest_verifies_and_wrong_key_changed_payload_or_expired_are_refused()
    {
        // Fresh key pair per run, and only its public half is trusted, so anything signed with
        // another private key must fail.
        var (pub, priv) = ManifestSigner.GenerateKeyPair();
        var trusted = new[] { TrustedUpdateKey.FromPublicKey(pub) };

        // Travels as JSON, as the feed serves it.
        var wire = ManifestSigner.Sign(Manifest(Published.AddDays(30)), priv).ToJson();
        // Parsing the JSON back before verifying checks that the signature and payload survive
        // serialization, not just the in-memory object.
        var good = ManifestSigner.Verify(SignedManifest.FromJson(wire), trusted);
        Assert.True(good.IsValid, good.Reason);
        Assert.Equal("1.2.3", good.Manifest!.Version);
        // The assertion ties the returned manifest to the trusted key that checked it, through the
        // key id derived from that public key.
        Assert.Equal(ManifestSigner.DeriveKeyId(pub), good.Manifest.KeyId);

        var (_, otherPriv) = ManifestSigner.GenerateKeyPair();
        // A well-formed signature by a key outside the trusted set is still refused.
        Assert.False(ManifestSigner.Verify(ManifestSigner.Sign(Manifest(Published.AddDays(30)), otherPriv), trusted).IsValid);

        var signed = SignedManifest.FromJson(wire);
        // Decodes the payload, rewrites the version and re-encodes it while keeping the old
        // signature, so only the signature check can catch the change, as the reason text
        // confirms.
        var changed = Encoding.UTF8.GetString(signed.PayloadBytes).Replace("1.2.3", "9.9.9");
        var tampered = signed with { Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(changed)) };
        var refused = ManifestSigner.Verify(tampered, trusted);
        Assert.False(refused.IsValid);
        Assert.Contains("signature verification failed", refused.Reason);

        // Expired at (or before) publication: signed fine, refused by the manifest validator.
        var expired = ManifestSigner.Verify(ManifestSigner.Sign(Manifest(Published.AddMinutes(-1)), priv), trusted);
        Assert.False(expired.IsValid);
        // The reason names the field, showing that the refusal came from manifest validation after
        // the signature had passed.
        Assert.Contains("expiresAt", expired.Reason);
    }

    [Fact]
    public void Release_key_set_signed_by_recovery_key_is_adopted_and_trusted()
    {
        // The recovery key is the only trust root handed to the verifier and the store, and the
        // release key appears only inside the set.
        var (recoveryPub, recoveryPriv) = ManifestSigner.GenerateKeyPair();
        var (releasePub, releasePriv) = ManifestSigner.GenerateKeyPair();
        var recovery = new[] { TrustedUpdateKey.FromPublicKey(recoveryPub) };
        // The store refuses a set whose version is not newer than the one it holds, as the second
        // TryAdopt below shows.
        var set = new UpdateKeySet
        {
            SchemaVersion = 1,
            ProductId = UpdateTrustAnchors.ProductId,
            KeySetVersion = 2,
            IssuedAt = Published,
            ReleaseKeys = [Convert.ToBase64String(releasePub)],
        };

        var signedSet = KeySetSigner.Sign(set, recoveryPriv);
        Assert.True(KeySetSigner.Verify(signedSet, recovery, UpdateTrustAnchors.ProductId).IsValid);
        // Signed by a release key instead of the recovery key: refused.
        Assert.False(KeySetSigner.Verify(KeySetSigner.Sign(set, releasePriv), recovery, UpdateTrustAnchors.ProductId).IsValid);

        // A unique temp folder makes the store start empty on each run, and the finally removes it
        // even when an assertion fails.
        var dir = Path.Combine(Path.GetTempPath(), "alnerio-keyset-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new TrustedKeySetStore(dir, recovery);
            Assert.True(store.TryAdopt(signedSet.ToJson(), out var reason), reason);
            Assert.False(store.TryAdopt(signedSet.ToJson(), out _)); // same version again: not newer

            // With no baked keys passed in, the release key can reach the effective set only
            // through the adopted set, so the verify below proves that adoption took effect.
            var effective = store.EffectiveReleaseKeys(baked: []);
            var manifest = ManifestSigner.Sign(Manifest(Published.AddDays(30)), releasePriv);
            Assert.True(ManifestSigner.Verify(manifest, effective).IsValid);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
