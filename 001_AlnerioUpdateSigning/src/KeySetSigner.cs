using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Alnerio.UpdateSigning;

/// <summary>
/// Signs and verifies key sets (ADR-005 Phase B). A key set — the current update-release
/// public key(s) — is signed with the RECOVERY ROOT only, so that a stolen CI signing key
/// cannot be used to replace the key set (it can only be replaced by the recovery authority).
///
/// Reuses the manifest signer's primitives (Ed25519, key IDs) under its own domain
/// separator, so a key set and a manifest are two different signed messages and
/// neither can be passed off as the other.
/// </summary>
public static class KeySetSigner
{
    /// <summary>
    /// The trailing newline is part of the separator, so the signed bytes are this prefix followed
    /// directly by the JSON payload; changing any byte invalidates every key set already signed.
    /// </summary>
    private static readonly byte[] DomainSeparator = Encoding.UTF8.GetBytes("alnerio-update-keyset-v1\n");

    /// <summary>
    /// Sign a key set with the recovery private key.
    /// </summary>
    public static SignedKeySet Sign(UpdateKeySet set, byte[] recoveryPrivateKey)
    {
        ArgumentNullException.ThrowIfNull(set);

        // The signature covers these exact serialized bytes, and the payload travels as base64 of
        // them, so the verifier never needs to re-serialize to reproduce the signed input.
        var payload = JsonSerializer.SerializeToUtf8Bytes(set);
        var publicKey = ManifestSigner.PublicKeyFromPrivate(recoveryPrivateKey);
        // Signing and the key ID both come from the same private key, so the KeyId named in the
        // result always matches the signer.
        var signature = ManifestSigner.SignBytes(SigningInput(payload), recoveryPrivateKey);

        return new SignedKeySet
        {
            Payload = Convert.ToBase64String(payload),
            Signature = Convert.ToBase64String(signature),
            KeyId = ManifestSigner.DeriveKeyId(publicKey),
        };
    }

    /// <summary>
    /// Verify a signed key set against the recovery keys trusted for the target product.
    /// The signature is checked first and in full; only then is the inner content
    /// validated. Fail-closed, like every verification in this system.
    /// </summary>
    public static KeySetVerificationResult Verify(
        SignedKeySet signed,
        IReadOnlyCollection<TrustedUpdateKey> recoveryKeys,
        string productId)
    {
        if (signed is null)
        {
            return KeySetVerificationResult.Invalid("no key set supplied");
        }

        if (recoveryKeys is null || recoveryKeys.Count == 0)
        {
            return KeySetVerificationResult.Invalid("fail-closed: no recovery keys configured");
        }

        // Cap the payload BEFORE decoding/parsing — the same malicious-metadata defence
        // the manifest path applies (signature-valid yet pathological keyset cannot burn
        // verifier memory/CPU). A key set is then bounded by design.
        if ((signed.Payload?.Length ?? 0) > MaxKeySetPayloadBase64Length)
        {
            return KeySetVerificationResult.Invalid("key set payload too large");
        }

        // The key ID only selects which recovery key to try; it proves nothing until the signature
        // verifies under that key.
        var key = recoveryKeys.FirstOrDefault(k => string.Equals(k.KeyId, signed.KeyId, StringComparison.Ordinal));
        if (key is null)
        {
            return KeySetVerificationResult.Invalid(
                $"key set is not signed by a recovery key (keyId '{signed.KeyId}')");
        }

        byte[] payload, signature;
        try
        {
            // A null payload or signature becomes an empty array here and then fails signature
            // verification instead of throwing.
            payload = Convert.FromBase64String(signed.Payload ?? string.Empty);
            signature = Convert.FromBase64String(signed.Signature ?? string.Empty);
        }
        catch (FormatException)
        {
            return KeySetVerificationResult.Invalid("key set payload/signature is not valid base64");
        }

        // Nothing inside the payload is parsed before this check, so an unsigned payload is never
        // deserialized.
        if (!ManifestSigner.VerifyBytes(SigningInput(payload), signature, key.PublicKey))
        {
            return KeySetVerificationResult.Invalid("key set signature does not verify under the named recovery key");
        }

        UpdateKeySet? set;
        try
        {
            set = JsonSerializer.Deserialize<UpdateKeySet>(payload);
        }
        catch (JsonException ex)
        {
            return KeySetVerificationResult.Invalid($"key set payload is malformed: {ex.Message}");
        }

        if (set is null)
        {
            return KeySetVerificationResult.Invalid("key set payload is empty");
        }

        // Any schema other than 1 is rejected, including newer ones, so a future format fails
        // closed on this build.
        if (set.SchemaVersion != 1)
        {
            return KeySetVerificationResult.Invalid($"unsupported key set schemaVersion {set.SchemaVersion}");
        }

        if (!string.Equals(set.ProductId, productId, StringComparison.Ordinal))
        {
            return KeySetVerificationResult.Invalid(
                $"key set is for product '{set.ProductId}', not '{productId}'");
        }

        // Version 0 is kept out because the store uses 0 as the floor meaning no key set is held.
        if (set.KeySetVersion < 1)
        {
            return KeySetVerificationResult.Invalid("keySetVersion must be >= 1");
        }

        if (set.ReleaseKeys is null || set.ReleaseKeys.Count == 0 || set.ReleaseKeys.Count > MaxReleaseKeys)
        {
            return KeySetVerificationResult.Invalid($"a key set must list 1..{MaxReleaseKeys} release keys");
        }

        var releaseKeys = new List<TrustedUpdateKey>();
        foreach (var base64 in set.ReleaseKeys)
        {
            byte[] publicKey;
            try
            {
                publicKey = Convert.FromBase64String(base64 ?? string.Empty);
            }
            catch (FormatException)
            {
                return KeySetVerificationResult.Invalid("a release key is not valid base64");
            }

            // Ed25519 public keys are 32 bytes; any other length is rejected before a key ID is
            // derived.
            if (publicKey.Length != 32)
            {
                return KeySetVerificationResult.Invalid(
                    $"a release key is {publicKey.Length} bytes, expected {32}");
            }

            var releaseKey = TrustedUpdateKey.FromPublicKey(publicKey);

            // A recovery key replayed as a release key would let the (fewer-held) recovery
            // authority sign ordinary releases. Keep the two roles disjoint.
            if (recoveryKeys.Any(r => r.KeyId == releaseKey.KeyId))
            {
                return KeySetVerificationResult.Invalid("a recovery key may not be listed as a release key");
            }

            // A duplicate is rejected rather than skipped, so the returned list matches the signed
            // list one-to-one.
            if (releaseKeys.Any(k => k.KeyId == releaseKey.KeyId))
            {
                return KeySetVerificationResult.Invalid("duplicate release key in the key set");
            }

            releaseKeys.Add(releaseKey);
        }

        // The list is returned only after every key passes, so a single bad entry rejects the
        // whole set.
        return KeySetVerificationResult.Valid(set, releaseKeys);
    }

    /// <summary>
    /// Maximum number of release keys a single key set may list, bounding key-set metadata.
    /// </summary>
    private const int MaxReleaseKeys = 16;

    /// <summary>
    /// Maximum base64 length accepted for a key-set payload. Bounds verifier memory and
    /// time under a hostile key set, the way the manifest path bounds manifest metadata.
    /// </summary>
    private const int MaxKeySetPayloadBase64Length = 16 * 1024;

    /// <summary>Domain-separated bytes a key-set signature covers.</summary>
    private static byte[] SigningInput(byte[] payload)
    {
        // For example, a 23-byte separator and a 100-byte payload give a 123-byte input with the
        // payload starting at offset 23.
        var input = new byte[DomainSeparator.Length + payload.Length];
        System.Buffer.BlockCopy(DomainSeparator, 0, input, 0, DomainSeparator.Length);
        System.Buffer.BlockCopy(payload, 0, input, DomainSeparator.Length, payload.Length);
        return input;
    }
}
