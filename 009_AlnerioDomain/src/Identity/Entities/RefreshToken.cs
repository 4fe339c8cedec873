namespace Alnerio.Domain.Identity.Entities;

/// <summary>
/// A stored, hashed refresh token. Stored against the TENANT database because a refresh is a
/// tenant-context operation. Rotation: each use revokes the token and issues a new one.
/// </summary>
public class RefreshToken
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public Guid TenantId { get; set; }
    public string TokenHash { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? RevokedAt { get; set; }

    /// <summary>The device this token was issued to — null for a manual desktop session.</summary>
    public Guid? TerminalId { get; set; }

    /// <summary>The print node bound at sign-in, re-asserted on every silent refresh.</summary>
    public Guid? BoundPrinterId { get; set; }

    public RefreshToken() { }

    /// <summary>
    /// Id may be supplied by the caller; otherwise a new one is generated. CreatedAt is always UTC
    /// now, and RevokedAt, TerminalId and BoundPrinterId start null, so a fresh token is live until
    /// ExpiresAt or revocation.
    /// </summary>
    public static RefreshToken Create(
        Guid userId,
        Guid tenantId,
        string tokenHash,
        DateTime expiresAt,
        Guid? id = null)
    {
        return new RefreshToken
        {
            Id = id ?? Guid.NewGuid(),
            UserId = userId,
            TenantId = tenantId,
            TokenHash = tokenHash,
            ExpiresAt = expiresAt,
            CreatedAt = DateTime.UtcNow
        };
    }
}
