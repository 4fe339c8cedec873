/*
 * Converts a database-config payload to an encrypted envelope and back, and converts envelopes to
 * and from JSON bytes. Encrypt wraps a fresh random 32-byte key with the supplied protector,
 * encrypts the JSON payload under that key with AES-GCM, and returns an envelope that holds the
 * wrapped key, nonce, ciphertext and tag in base64. Decrypt reverses these steps and reports each
 * failure as an outcome instead of throwing. Serialize and Deserialize handle the outer JSON bytes
 * of the envelope itself.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Alnerio.Application.Database;

namespace Alnerio.Infrastructure.Sqlite.DatabaseConfig;

/// <summary>
/// Payload is non-null only when Outcome is Valid; every other result from Decrypt carries null.
/// </summary>
public readonly record struct DatabaseConfigDecryptResult(
    DesktopDatabaseConfigOutcome Outcome,
    DatabaseConfigPayload? Payload);

/// <summary>
/// Encrypt/decrypt the database-config file. A fresh AES-256 KEK and fresh nonce per encrypt; the envelope's
/// associated data is bound into the GCM tag so a mismatched envelope fails to decrypt. The payload writes
/// enum fields as strings.
/// </summary>
public static class DatabaseConfigCodec
{
    private static readonly JsonSerializerOptions PayloadJson = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private static readonly JsonSerializerOptions EnvelopeJson = new() { WriteIndented = true };

    /// <summary>
    /// createdAtUtc lets a re-encrypt keep an earlier creation stamp; when it is null, CreatedAtUtc
    /// and UpdatedAtUtc both get the same nowUtc string in round-trip "O" format.
    /// </summary>
    public static DatabaseConfigEnvelope Encrypt(DatabaseConfigPayload payload, IDatabaseConfigProtector protector, DateTime nowUtc, string? createdAtUtc = null)
    {
        var kek = RandomNumberGenerator.GetBytes(32);
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(payload, PayloadJson);

        // The envelope is built before encryption because the associated data is read from it
        // while Nonce, Ciphertext and Tag are still empty. Decrypt can only authenticate if
        // AssociatedData() gives the same bytes after those fields are filled.
        var envelope = new DatabaseConfigEnvelope
        {
            KekId = Guid.NewGuid().ToString(),
            ProtectedKek = Convert.ToBase64String(protector.Protect(kek)),
            KekProtection = protector.ProtectionId,
            CreatedAtUtc = createdAtUtc ?? nowUtc.ToString("O"),
            UpdatedAtUtc = nowUtc.ToString("O"),
            Nonce = "",
            Ciphertext = "",
            Tag = ""
        };

        // The nonce is 12 bytes and the tag is 16 bytes, the largest sizes AesGcm accepts. GCM
        // ciphertext is exactly as long as the plaintext.
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        using (var aes = new AesGcm(kek, tag.Length))
            aes.Encrypt(nonce, plaintext, ciphertext, tag, envelope.AssociatedData());

        // The raw key and the plaintext are wiped once encryption is done, so only the protected
        // copy of the key remains, inside the envelope.
        CryptographicOperations.ZeroMemory(kek);
        CryptographicOperations.ZeroMemory(plaintext);

        return envelope with
        {
            Nonce = Convert.ToBase64String(nonce),
            Ciphertext = Convert.ToBase64String(ciphertext),
            Tag = Convert.ToBase64String(tag),
        };
    }

    public static DatabaseConfigDecryptResult Decrypt(DatabaseConfigEnvelope envelope, IDatabaseConfigProtector protector)
    {
        // A forward-versioned file we can't read must never be treated as missing and silently overwritten.
        if (envelope.FormatVersion > 1)
            return new(DesktopDatabaseConfigOutcome.UnsupportedFutureFormat, null);

        byte[] kek;
        // Bad base64 in ProtectedKek is also caught here, so it is reported as
        // ProtectorUnavailable rather than Corrupt.
        try { kek = protector.Unprotect(Convert.FromBase64String(envelope.ProtectedKek)); }
        catch { return new(DesktopDatabaseConfigOutcome.ProtectorUnavailable, null); }

        try
        {
            var nonce = Convert.FromBase64String(envelope.Nonce);
            var ciphertext = Convert.FromBase64String(envelope.Ciphertext);
            var tag = Convert.FromBase64String(envelope.Tag);

            var plaintext = new byte[ciphertext.Length];
            using (var aes = new AesGcm(kek, tag.Length))
                aes.Decrypt(nonce, ciphertext, tag, plaintext, envelope.AssociatedData());

            var payload = JsonSerializer.Deserialize<DatabaseConfigPayload>(plaintext, PayloadJson);
            CryptographicOperations.ZeroMemory(plaintext);
            // Deserialize returns null when the decrypted text is the JSON literal null, and that
            // case is reported as Corrupt.
            return payload is null
                ? new(DesktopDatabaseConfigOutcome.Corrupt, null)
                : new(DesktopDatabaseConfigOutcome.Valid, payload);
        }
        catch
        {
            // GCM auth/tag failure, bad base64, or malformed JSON — the same outcome either way.
            // Never propagate a stack trace about our key material.
            return new(DesktopDatabaseConfigOutcome.Corrupt, null);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(kek);
        }
    }

    public static byte[] Serialize(DatabaseConfigEnvelope envelope) => JsonSerializer.SerializeToUtf8Bytes(envelope, EnvelopeJson);

    /// <summary>
    /// Malformed envelope JSON returns null instead of throwing, so callers must treat null as an
    /// unreadable file.
    /// </summary>
    public static DatabaseConfigEnvelope? Deserialize(byte[] bytes)
    {
        try { return JsonSerializer.Deserialize<DatabaseConfigEnvelope>(bytes, EnvelopeJson); }
        catch { return null; }
    }
}
