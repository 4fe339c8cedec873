namespace Alnerio.Application.Common.Interfaces;

/// <summary>Hashes passwords for storage and verifies a password against a stored hash.</summary>
public interface IPasswordHasher
{
    string Hash(string password);
    bool Verify(string hash, string password);
}
