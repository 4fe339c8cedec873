/*
 * Wraps BouncyCastle Ed25519 over raw 32-byte keys. Sign and Verify must see byte-identical
 * messages: the issuer signs the license's canonical payload bytes, so any change to those bytes
 * makes Verify fail. Keys from GenerateKeyPair or DerivePublicKey come back in the raw form these
 * methods expect.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Alnerio.Licensing;

/// <summary>
/// Thin wrapper over BouncyCastle Ed25519. Ed25519 is deterministic: the same key over the same message
/// produces the same bytes.
/// </summary>
public static class LicenseSigning
{
    public static byte[] Sign(byte[] message, byte[] privateKey32Bytes)
    {
        // LicenseIssuance.Sign rejects keys that are not exactly 32 bytes before calling this.
        var key = new Ed25519PrivateKeyParameters(privateKey32Bytes, 0);
        var signer = new Ed25519Signer();
        signer.Init(forSigning: true, key);
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    /// <summary>
    /// Reports a mismatch as false instead of throwing.
    /// </summary>
    public static bool Verify(byte[] message, byte[] signature, byte[] publicKey32Bytes)
    {
        var key = new Ed25519PublicKeyParameters(publicKey32Bytes, 0);
        var verifier = new Ed25519Signer();
        verifier.Init(forSigning: false, key);
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(signature);
    }

    public static byte[] DerivePublicKey(byte[] privateKey32Bytes) =>
        new Ed25519PrivateKeyParameters(privateKey32Bytes, 0).GeneratePublicKey().GetEncoded();

    public static (byte[] publicKey, byte[] privateKey) GenerateKeyPair()
    {
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new KeyGenerationParameters(new SecureRandom(), 256));
        var pair = generator.GenerateKeyPair();
        // Raw encodings, the same shape Sign, Verify and DerivePublicKey accept.
        var pub = ((Ed25519PublicKeyParameters)pair.Public).GetEncoded();
        var prv = ((Ed25519PrivateKeyParameters)pair.Private).GetEncoded();
        return (pub, prv);
    }
}
