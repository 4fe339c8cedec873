namespace Alnerio.Application.Common.Interfaces;

/// <summary>Encrypts and decrypts stored database credentials under a key-encryption key.</summary>
public interface ICredentialEncryptionService
{
    (byte[] encryptedData, string kekId) Encrypt(string username, string password);
    (string username, string password) Decrypt(byte[] encryptedData, string kekId);
}
