/*
 * Encrypts a username and password pair with AES-GCM under a 32-byte key read from configuration
 * as Base64. Encrypt serializes the pair as JSON and seals it under a fresh random nonce. Decrypt
 * accepts only the key id that Encrypt returns, splits the stored array at the same offsets,
 * authenticates it and reads the pair back.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Infrastructure.Services;

/// <summary>
/// AES-256-GCM encryption service for database credentials.
/// Credentials are stored as: [12-byte nonce][ciphertext][16-byte tag].
/// The KEK (Key Encryption Key) is sourced from configuration.
/// </summary>
public class CredentialEncryptionService : ICredentialEncryptionService
{
    private const string CurrentKekId = "local-v1";
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly byte[] _key;

    public CredentialEncryptionService(IConfiguration configuration)
    {
        var keyBase64 = configuration["TenantDatabase:EncryptionKey"];
        if (string.IsNullOrEmpty(keyBase64))
            throw new InvalidOperationException("TenantDatabase:EncryptionKey is not configured");

        // Invalid Base64 throws a FormatException here, and valid Base64 that decodes to any
        // length other than 32 bytes is rejected below.
        _key = Convert.FromBase64String(keyBase64);
        if (_key.Length != 32)
            throw new InvalidOperationException("TenantDatabase:EncryptionKey must be exactly 32 bytes (256 bits) when decoded from Base64");
    }

    public (byte[] encryptedData, string kekId) Encrypt(string username, string password)
    {
        // The JSON carries properties u and p, and Decrypt reads exactly these names back.
        var plaintextDto = new { u = username, p = password };
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(plaintextDto);

        var nonce = new byte[NonceSize];
        // A new random nonce on each call keeps two encryptions of the same credentials from
        // producing the same bytes.
        RandomNumberGenerator.Fill(nonce);

        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSize];

        using var aesGcm = new AesGcm(_key, TagSize);
        aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);

        // GCM ciphertext is as long as the plaintext, so a 40-byte JSON payload yields 12 + 40 +
        // 16 = 68 bytes.
        var result = new byte[NonceSize + ciphertext.Length + TagSize];
        Buffer.BlockCopy(nonce, 0, result, 0, NonceSize);
        Buffer.BlockCopy(ciphertext, 0, result, NonceSize, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, result, NonceSize + ciphertext.Length, TagSize);

        return (result, CurrentKekId);
    }

    public (string username, string password) Decrypt(byte[] encryptedData, string kekId)
    {
        if (kekId != CurrentKekId)
            throw new InvalidOperationException($"Unsupported KEK ID: {kekId}");

        // The minimum is 28 bytes, which holds an empty ciphertext. A 68-byte input gives
        // ciphertextLength 68 - 12 - 16 = 40.
        if (encryptedData.Length < NonceSize + TagSize)
            throw new InvalidOperationException("Encrypted data is too short");

        var ciphertextLength = encryptedData.Length - NonceSize - TagSize;

        var nonce = new byte[NonceSize];
        var ciphertext = new byte[ciphertextLength];
        var tag = new byte[TagSize];

        Buffer.BlockCopy(encryptedData, 0, nonce, 0, NonceSize);
        Buffer.BlockCopy(encryptedData, NonceSize, ciphertext, 0, ciphertextLength);
        Buffer.BlockCopy(encryptedData, NonceSize + ciphertextLength, tag, 0, TagSize);

        var plaintext = new byte[ciphertextLength];
        using var aesGcm = new AesGcm(_key, TagSize);
        // Throws a CryptographicException when the tag does not match, which covers both a wrong
        // key and altered bytes.
        aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);

        using var doc = JsonDocument.Parse(plaintext);
        // A missing property makes GetProperty throw; the null check only catches a property whose
        // JSON value is null.
        var username = doc.RootElement.GetProperty("u").GetString()
            ?? throw new InvalidOperationException("Decrypted data missing username");
        var password = doc.RootElement.GetProperty("p").GetString()
            ?? throw new InvalidOperationException("Decrypted data missing password");

        return (username, password);
    }
}
