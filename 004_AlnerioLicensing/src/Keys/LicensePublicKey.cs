namespace Alnerio.Licensing.Keys;

/// Ed25519 public key (32 bytes, base64) used to verify license SIGNATURES only.
/// This is NEVER the state HMAC key (see StateKeyFile).
/// A key starting with "PLACEHOLDER" yields no bytes: signature verification then
/// fails closed and no license can validate.
public static class LicensePublicKey
{
    public const string Base64 = "a3V8YDLhOEUfY1gEwgtHeoUnMEfJ8xty/JcOccZqeeI=";

    public static byte[]? TryGetBytes()
    {
        // The prefix check runs before decoding, so a marker key returns null instead of being
        // parsed.
        if (Base64.StartsWith("PLACEHOLDER", StringComparison.Ordinal))
        {
            return null;
        }
        try
        {
            return Convert.FromBase64String(Base64);
        }
        catch (FormatException)
        {
            // Text that is not valid base64 also yields null, so verification fails closed.
            return null;
        }
    }
}
