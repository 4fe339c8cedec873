using System;
using System.Buffers;
using System.Collections.Generic;
using System.Security.Cryptography;
using Alnerio.Update.Contracts;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Alnerio.UpdateSigning;

/// <summary>
/// The stateless Ed25519 manifest sign/verify operation, using raw
/// 32-byte RFC 8032 keys.
///
/// <para>Backed by BouncyCastle Ed25519 rather than .NET's own
/// cryptography types.</para>
/// </summary>
public static class ManifestSigner
{
    /// <summary>Key length in bytes for both Ed25519 public and private keys.</summary>
    public const int Ed25519KeyLength = 32;

    /// <summary>
    /// Generates a fresh random Ed25519 key pair as raw 32-byte
    /// private/public keys (RFC 8032's own raw encoding — no PEM/ASN.1
    /// wrapping).
    /// </summary>
    public static (byte[] PublicKey, byte[] PrivateKey) GenerateKeyPair()
    {
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new KeyGenerationParameters(new SecureRandom(), 256));
        var pair = generator.GenerateKeyPair();

        // GetEncoded yields the raw 32-byte form that RequireKeyLength and VerifyBytes expect.
        var publicRaw = ((Ed25519PublicKeyParameters)pair.Public).GetEncoded();
        var privateRaw = ((Ed25519PrivateKeyParameters)pair.Private).GetEncoded();
        return (publicRaw, privateRaw);
    }

    /// <summary>
    /// Derives the public key matching <paramref name="privateKey32Bytes"/>.
    /// </summary>
    public static byte[] PublicKeyFromPrivate(byte[] privateKey32Bytes)
    {
        RequireKeyLength(privateKey32Bytes, nameof(privateKey32Bytes));
        var key = new Ed25519PrivateKeyParameters(privateKey32Bytes, 0);
        return key.GeneratePublicKey().GetEncoded();
    }

    /// <summary>
    /// Deterministic, non-secret key identity:
    /// "ed25519-" + lowercase-hex of SHA-256(public key)'s first 8 bytes.
    /// </summary>
    public static string DeriveKeyId(byte[] publicKey32Bytes)
    {
        RequireKeyLength(publicKey32Bytes, nameof(publicKey32Bytes));
        var hash = SHA256.HashData(publicKey32Bytes);
        // The first 8 hash bytes give 16 hex digits, so every id is 24 chars long: the 8-char
        // prefix plus 16 lowercase hex digits.
        var hex = Convert.ToHexStringLower(hash.AsSpan(0, 8));
        return "ed25519-" + hex;
    }

    /// <summary>
    /// Signs an arbitrary byte payload. The payload handed to a signer
    /// should itself be <see cref="UpdateManifestCodec.SigningInput"/>'s
    /// domain-separated bytes.
    /// </summary>
    public static byte[] SignBytes(byte[] message, byte[] privateKey32Bytes)
    {
        ArgumentNullException.ThrowIfNull(message);
        RequireKeyLength(privateKey32Bytes, nameof(privateKey32Bytes));
        var key = new Ed25519PrivateKeyParameters(privateKey32Bytes, 0);
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    /// <summary>
    /// Raw verify primitive. Returns false — never throws — for any
    /// wrong key length, unusable key, or plain mismatch:
    /// "can't even parse the key" and "the signature doesn't match" are
    /// BOTH just "don't trust this."
    /// </summary>
    public static bool VerifyBytes(byte[] message, byte[] signature, byte[] publicKey32Bytes)
    {
        // Unlike the signing paths, null or wrong-length input returns false instead of throwing.
        // Signature length is not checked here and is left to the library.
        if (message is null || signature is null || publicKey32Bytes is null
            || publicKey32Bytes.Length != Ed25519KeyLength)
        {
            return false;
        }

        try
        {
            var key = new Ed25519PublicKeyParameters(publicKey32Bytes, 0);
            var verifier = new Ed25519Signer();
            verifier.Init(false, key);
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }
        catch (Exception)
        {
            // A key or signature the library rejects is treated exactly
            // like a plain verification failure.
            return false;
        }
    }

    /// <summary>
    /// Signs a manifest for release: sets its KeyId to the key id derived
    /// from the signing key, serializes it to its canonical bytes, and
    /// signs the domain-separated <c>SigningInput</c> of those bytes. The
    /// canonical JSON itself is the envelope's Payload.
    /// </summary>
    public static SignedManifest Sign(UpdateManifest manifest, byte[] privateKey32Bytes)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        RequireKeyLength(privateKey32Bytes, nameof(privateKey32Bytes));

        var derivedKeyId = DeriveKeyId(PublicKeyFromPrivate(privateKey32Bytes));
        // The with-expression leaves the caller's manifest untouched. KeyId is set before
        // canonicalizing so it lies inside the signed bytes, which Verify compares against the
        // envelope.
        var signedForm = manifest with { KeyId = derivedKeyId };
        // The canonical manifest bytes are the payload itself; what is
        // signed is SigningInput(payload).
        var payloadBytes = UpdateManifestCodec.CanonicalBytes(signedForm);
        var signature = SignBytes(UpdateManifestCodec.SigningInput(payloadBytes), privateKey32Bytes);
        return new SignedManifest
        {
            Payload = Convert.ToBase64String(payloadBytes),
            Signature = Convert.ToBase64String(signature),
            KeyId = derivedKeyId,
        };
    }

    /// <summary>
    /// Verifies a signed manifest envelope against the caller-supplied
    /// trusted keys. The key is selected by the envelope's KeyId, the
    /// signature is checked BEFORE the payload is parsed as a manifest,
    /// the payload's own KeyId must equal the envelope's, and the parsed
    /// manifest must pass semantic validation.
    /// </summary>
    public static UpdateVerificationResult Verify(
        SignedManifest signed,
        IReadOnlyCollection<TrustedUpdateKey> trustedKeys)
    {
        if (signed is null)
        {
            return UpdateVerificationResult.Invalid("no signed manifest supplied");
        }

        // With no keys configured every envelope is rejected, rather than none being checked.
        if (trustedKeys is null || trustedKeys.Count == 0)
        {
            return UpdateVerificationResult.Invalid("fail-closed: no trusted update keys configured");
        }

        // Size bounds BEFORE any base64 decode (a hostile envelope must
        // not inflate memory): 174,764 base64 chars (ceil(131072/3)·4)
        // covers a 131,072-byte payload, and the whole envelope is capped
        // at 256 KiB. The decoded payload is checked as well.
        const int maxPayloadBase64Chars = 174_764;
        // Size is counted in chars of the three strings, not encoded bytes, and a null Signature
        // or KeyId adds zero. The payload alone can use 174,764 of the 262,144 allowed.
        const long maxEnvelopeBytes = 256 * 1024;
        // A null Payload becomes empty so the length checks below cannot throw.
        var payloadB64 = signed.Payload ?? string.Empty;
        if (payloadB64.Length > maxPayloadBase64Chars)
        {
            return UpdateVerificationResult.Invalid(
                $"payload too large: {payloadB64.Length} base64 chars exceeds cap {maxPayloadBase64Chars}");
        }

        var envelopeBytes = (long)payloadB64.Length + (signed.Signature?.Length ?? 0) + (signed.KeyId?.Length ?? 0);
        if (envelopeBytes > maxEnvelopeBytes)
        {
            return UpdateVerificationResult.Invalid(
                $"envelope too large: {envelopeBytes} bytes exceeds cap {maxEnvelopeBytes}");
        }

        byte[] payload;
        try
        {
            // Only FormatException becomes a result; any other exception from decoding propagates
            // to the caller.
            payload = signed.PayloadBytes;
        }
        catch (FormatException)
        {
            return UpdateVerificationResult.Invalid("payload is not valid base64");
        }

        // An unpadded 174,764-char base64 string decodes to 43,691 × 3 = 131,073 bytes, one over
        // the cap, so the decoded length is checked again here.
        if (payload.Length > 131_072)
        {
            return UpdateVerificationResult.Invalid(
                $"payload too large: {payload.Length} decoded bytes exceeds cap 131072");
        }

        byte[] signature;
        try
        {
            signature = signed.SignatureBytes;
        }
        catch (FormatException)
        {
            return UpdateVerificationResult.Invalid("signature is not valid base64");
        }

        TrustedUpdateKey trusted = null;
        // Matching is ordinal and case-sensitive. With duplicate KeyIds, the first key in
        // enumeration order is used and later ones are never tried.
        foreach (var key in trustedKeys)
        {
            if (string.Equals(key.KeyId, signed.KeyId, StringComparison.Ordinal))
            {
                trusted = key;
                break;
            }
        }

        if (trusted is null)
        {
            return UpdateVerificationResult.Invalid($"no trusted key for keyId '{signed.KeyId}'");
        }

        // Domain-separated input: the separator is SIGNED, not prepended.
        if (!VerifyBytes(UpdateManifestCodec.SigningInput(payload), signature, trusted.PublicKey))
        {
            return UpdateVerificationResult.Invalid("signature verification failed for the named key");
        }

        // Parsing happens only after the signature has matched, so bytes that fail verification
        // never reach the manifest parser.
        UpdateManifest manifest;
        try
        {
            manifest = UpdateManifestCodec.Parse(payload);
        }
        catch (ManifestFormatException ex)
        {
            return UpdateVerificationResult.Invalid("payload is not a canonical manifest: " + ex.Message);
        }

        // The envelope KeyId is outside the signature. Requiring it to equal the signed payload's
        // KeyId ties the key that was chosen to signed content.
        if (!string.Equals(signed.KeyId, manifest.KeyId, StringComparison.Ordinal))
        {
            return UpdateVerificationResult.Invalid(
                $"keyId mismatch: envelope '{signed.KeyId}' vs payload '{manifest.KeyId}'");
        }

        var verdict = UpdateManifestValidator.Validate(manifest);
        if (!verdict.IsValid)
        {
            return UpdateVerificationResult.Invalid("manifest failed semantic validation: " + verdict.ToReasonString());
        }

        return UpdateVerificationResult.Valid(manifest);
    }

    /// <summary>
    /// This is the signing-side guard: null throws ArgumentNullException and any length other than
    /// 32 throws ArgumentException, both naming the caller's parameter.
    /// </summary>
    private static void RequireKeyLength(byte[] key, string paramName)
    {
        ArgumentNullException.ThrowIfNull(key, paramName);
        if (key.Length != Ed25519KeyLength)
        {
            throw new ArgumentException(
                $"expected a {Ed25519KeyLength}-byte Ed25519 key, got {key.Length} bytes",
                paramName);
        }
    }
}
