using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Infrastructure.Sqlite.Security;

/// <summary>
/// Password hashing with BCrypt (BCrypt.Net-Next); the salt and work factor travel inside the
/// hash string. An empty or malformed hash (the pending owner's) never verifies.
/// </summary>
public sealed class BCryptPasswordHasher : IPasswordHasher
{
    public string Hash(string password) => BCrypt.Net.BCrypt.HashPassword(password);

    public bool Verify(string hash, string password)
    {
        try
        {
            return BCrypt.Net.BCrypt.Verify(password, hash);
        }
        catch (Exception ex) when (ex is BCrypt.Net.SaltParseException or ArgumentException)
        {
            return false;
        }
    }
}
