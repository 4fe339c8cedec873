namespace Alnerio.Domain.Common.Entities;

using Alnerio.Domain.Common.Interfaces;

/// <summary>
/// The till endpoint's idempotency record (<c>IDEMPOTENCY.md</c>): one row per
/// <c>(TenantId, Key)</c>, holding the SHA-256 of the accepted request and the id
/// of the REST-PAY row it created. A replay returns that row; the same key with a
/// different hash is <c>409 IDEMPOTENCY_KEY_CONFLICT</c>. The unique
/// <c>(TenantId, Key)</c> index is the arbiter — the store inserts a row,
/// commits, and rebinds <see cref="ResultId"/> to the pay (ADR-011).
/// </summary>
public class TillWriteKey : Entity, ITenantScoped
{
    /// <summary>
    /// Key, scope and hash widths; the hash length 64 is the hex length of a 32-byte SHA-256.
    /// </summary>
    public const int KeyMaxLength = 100;
    public const int ScopeMaxLength = 64;
    public const int RequestHashLength = 64;

    /// <summary>The key the client supplied — a UUID in practice.</summary>
    public string Key { get; private set; } = string.Empty;

    /// <summary>The operation the key was first used for (<c>till.payment</c>).</summary>
    public string Scope { get; private set; } = string.Empty;

    public Guid ActorUserId { get; private set; }

    /// <summary>SHA-256 hex of the accepted request — the replay-vs-conflict test.</summary>
    public string RequestHash { get; private set; } = string.Empty;

    /// <summary>The REST-PAY row the key produced (repointed to the pay).</summary>
    public Guid ResultId { get; private set; }

    public DateTime CreatedAt { get; private set; }

    /// <summary>
    /// Create leaves TenantId at Guid.Empty; it is public-settable so the caller or store can stamp
    /// it.
    /// </summary>
    public Guid TenantId { get; set; }

    private TillWriteKey()
    {
        // EF Core only (ADR-007 Consequences).
    }

    /// <summary>Rebinds the key to the replacement a COVER created.</summary>
    public void RebindResult(Guid resultId) => ResultId = resultId;

    public static TillWriteKey Create(
        string key, string scope, Guid actorUserId, string requestHash,
        Guid resultId, DateTime createdAt)
    {
        // Whitespace-only keys are rejected; the length check counts UTF-16 chars, so a 100-char
        // key passes and 101 fails.
        if (string.IsNullOrWhiteSpace(key) || key.Length > KeyMaxLength)
            throw new ArgumentException($"A till write key is 1–{KeyMaxLength} characters.", nameof(key));
        // Only the length is checked, not that the characters are hex; a null hash throws
        // NullReferenceException here, not ArgumentException.
        if (requestHash.Length != RequestHashLength)
            throw new ArgumentException("The request hash is a SHA-256 hex string.", nameof(requestHash));
        // Scope is stored without a length check against ScopeMaxLength.
        return new TillWriteKey
        {
            Key = key,
            Scope = scope,
            ActorUserId = actorUserId,
            RequestHash = requestHash,
            ResultId = resultId,
            CreatedAt = createdAt,
        };
    }
}
