using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Common.Idempotency;

/// <summary>
/// Per-request tracker of armed till-write keys. Each pushed level carries
/// the governed key; <see cref="Claim"/> binds the top level's key to the
/// entity a save wrote:
/// <list type="bullet">
/// <item><see cref="Claim"/> — stage a new key row for the top level, or
/// rebind an already tracked row's ResultId.</item>
/// <item><see cref="IsArmed"/> — whether the top level carries a key.</item>
/// </list>
/// </summary>
public sealed class TillWriteKeys
{
    // Stack of armed levels; a null entry marks an unarmed level.
    private readonly Stack<Armed?> _levels = new();

    public TillWriteKeys(
        ITenantDbContext db,
        ICurrentTenantService tenant,
        TimeProvider clock)
    {
        _db = db;
        _tenant = tenant;
        _clock = clock;
    }

    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly TimeProvider _clock;

    internal void Push(string key, string scope, Guid actor, string hash, TillWriteKey? claimed = null)
    {
        // A null key pushes an unarmed level, so nested operations without a key never claim the
        // outer level's key. A claim row already saved by the behaviour is the level's row.
        _levels.Push(key == null ? null : new Armed(key, scope, actor, hash) { Row = claimed });
    }

    /// <summary>
    /// Every Push must be paired with a Pop, or later Claim calls bind keys to the wrong level.
    /// </summary>
    internal void Pop() => _levels.Pop();

    // True when the top level's key row has been committed.
    internal bool Saved
    {
        get
        {
            // No level at all counts as not saved.
            if (!_levels.TryPeek(out var a)) return false;
            // Unchanged after the context saves means the key row was committed; Added means it is
            // only staged.
            return a?.Row is { } row
                && _db.Entry(row).State == EntityState.Unchanged;
        }
    }

    internal bool IsArmed => _levels.TryPeek(out var a) && a is not null;

    /// <summary>
    /// Binds the top level's governed key to the entity this save wrote:
    /// a row that is still tracked gets its result rebound; otherwise a
    /// fresh row is staged.
    /// </summary>
    public void Claim(Guid resultId)
    {
        // Unarmed or empty stack: the save writes no key row.
        if (!_levels.TryPeek(out var a) || a is null) return;
        var row = a.Row;
        // A row still tracked (staged, or the behaviour's saved claim) is rebound rather than
        // duplicated, so several saves in one level leave one key row pointing at the last result.
        if (row is not null && _db.Entry(row).State != EntityState.Detached)
        {
            row.RebindResult(resultId);
            return;
        }
        // A detached row is not reused; a fresh one is staged with the current clock time.
        a.Row = TillWriteKey.Create(a.Key, a.Scope, a.Actor, a.Hash,
            resultId, _clock.GetUtcNow().UtcDateTime);
        // Tenant is stamped from the current request so stored keys stay tenant-scoped.
        a.Row.TenantId = _tenant.TenantId;
        _db.TillWriteKeys.Add(a.Row);
    }

    private sealed class Armed
    {
        public Armed(string key, string scope, Guid actor, string hash)
        { Key = key; Scope = scope; Actor = actor; Hash = hash; }
        public string Key { get; }
        public string Scope { get; }
        public Guid Actor { get; }
        public string Hash { get; }
        /// <summary>
        /// Null until the first Claim; afterwards it tracks the row so later claims can rebind it.
        /// </summary>
        public TillWriteKey? Row { get; set; }
    }
}
