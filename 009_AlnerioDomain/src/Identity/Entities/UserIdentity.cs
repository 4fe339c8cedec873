namespace Alnerio.Domain.Identity.Entities;

/// <summary>
/// Global identity record. One row per email. Owns credentials, lockout state,
/// and active flag. Does NOT carry permissions, branch, or role, which live on
/// the per-tenant UserProfile so a single login can belong to many tenants.
/// </summary>
public class UserIdentity
{
    public Guid Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public DateTime? LockoutEnd { get; set; }
    public int FailedLoginCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ModifiedAt { get; set; }

    public UserIdentity() { }

    /// <summary>
    /// Nothing is validated or normalised here: the email is stored as given and the hash must
    /// already be computed.
    /// </summary>
    public static UserIdentity Create(string email, string fullName, string passwordHash, Guid? id = null)
    {
        return new UserIdentity
        {
            Id = id ?? Guid.NewGuid(),
            Email = email,
            FullName = fullName,
            PasswordHash = passwordHash,
            IsActive = true,
            CreatedAt = DateTime.UtcNow,
        };
    }
}
