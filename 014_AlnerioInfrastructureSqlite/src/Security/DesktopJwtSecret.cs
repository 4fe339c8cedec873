using Microsoft.Extensions.Logging;

namespace Alnerio.Infrastructure.Sqlite.Security;

/// <summary>
/// The desktop's JWT signing key lifecycle. The key is kept in a file in the secrets directory
/// rather than as a fixed value in appsettings.json.
/// </summary>
public static class DesktopJwtSecret
{
    public const string FileName = "jwt.key";
    public const int KeyBytes = 64;

    /// <summary>
    /// Returns the secret, creating one on first use. Unreadable or truncated files are replaced:
    /// a key the process cannot use has no value, and refusing to start would trade a one-time
    /// sign-in for a non-starting application. Access failures still propagate.
    /// </summary>
    public static string Resolve(string secretsDir, ILogger logger)
    {
        string path = Path.Combine(secretsDir, FileName);

        // The existence check and atomic create let a parallel start that wins the race keep its
        // key; this process then reads that file instead of overwriting it.
        if (!File.Exists(path) &&
            DesktopSecretsDirectory.TryCreateAtomically(path, DesktopSecretsDirectory.RandomBase64(KeyBytes)))
        {
            logger.LogInformation("Generated a new JWT signing key at {Path}; existing sessions sign in again once", path);
        }

        // Trim drops surrounding whitespace or a trailing newline before the Base64 check.
        string value = File.ReadAllText(path).Trim();
        if (IsUsable(value))
            return value;

        logger.LogWarning("The JWT signing key at {Path} is unreadable; replacing it (users sign in again)", path);
        string replacement = DesktopSecretsDirectory.RandomBase64(KeyBytes);
        // Replacing the key invalidates every token signed with the old one, so users sign in
        // again.
        DesktopSecretsDirectory.ReplaceAtomically(path, replacement);
        return replacement;
    }

    /// <summary>
    /// True when the configured value is the HMAC secret this product once shipped in
    /// appsettings.json.
    /// </summary>
    public static bool IsLegacyShippedSecret(string? configured) =>
        string.Equals(configured?.Trim(), "desktop-local-secret-key-minimum-32-chars-long-for-hmac", StringComparison.Ordinal);

    /// <summary>
    /// A usable key is valid Base64 decoding to at least an HMAC-SHA256 key's worth of bytes.
    /// </summary>
    internal static bool IsUsable(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;

        // 256 bytes of scratch holds up to about 344 Base64 characters; a longer value fails to
        // decode and is treated as unusable.
        Span<byte> scratch = stackalloc byte[256];
        // 32 bytes is the HMAC-SHA256 key size; a 64-byte generated key passes, a 16-byte one does
        // not.
        return Convert.TryFromBase64String(value, scratch, out int decoded) && decoded >= 32;
    }
}
