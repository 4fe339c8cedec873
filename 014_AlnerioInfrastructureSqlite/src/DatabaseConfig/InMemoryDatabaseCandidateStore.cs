using System.Security.Cryptography;

namespace Alnerio.Infrastructure.Sqlite.DatabaseConfig;

/// <summary>
/// Single-use, TTL-bound candidate store. Consume() removes the token whether or not it hits, so a candidate can
/// never be applied twice. The 256-bit token is the secret.
/// </summary>
public sealed class InMemoryDatabaseCandidateStore : IDatabaseCandidateStore
{
    private readonly TimeSpan _ttl;
    private readonly object _gate = new();
    /// <summary>
    /// Entries are keyed by token. Every read and write goes through _gate.
    /// </summary>
    private readonly Dictionary<string, (DatabaseConfigPayload Payload, DateTime ExpiresUtc)> _candidates = new();

    public InMemoryDatabaseCandidateStore(TimeSpan? ttl = null) => _ttl = ttl ?? TimeSpan.FromMinutes(10);

    public string Issue(DatabaseConfigPayload candidate, DateTime nowUtc)
    {
        // 64 hex characters carry 256 bits of randomness.
        var token = RandomNumberGenerator.GetHexString(64);
        lock (_gate)
        {
            Prune(nowUtc);
            _candidates[token] = (candidate, nowUtc + _ttl);
        }
        return token;
    }

    public DatabaseConfigPayload? Consume(string token, DateTime nowUtc)
    {
        if (string.IsNullOrEmpty(token)) return null;
        lock (_gate)
        {
            Prune(nowUtc);
            // The token is removed before the expiry check, so even an expired or repeated token
            // is single-use.
            if (!_candidates.Remove(token, out var entry)) return null;
            // The comparison is strict, so a token whose expiry equals nowUtc counts as expired.
            return entry.ExpiresUtc > nowUtc ? entry.Payload : null;
        }
    }

    private void Prune(DateTime nowUtc)
    {
        // The keys are copied with ToList first, because removing entries while enumerating the
        // dictionary would throw.
        foreach (var key in _candidates.Where(kv => kv.Value.ExpiresUtc <= nowUtc).Select(kv => kv.Key).ToList())
            _candidates.Remove(key);
    }
}
