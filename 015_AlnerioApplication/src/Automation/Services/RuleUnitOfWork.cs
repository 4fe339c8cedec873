/*
 * Starts a unit of work for a rule run. Inside an existing transaction it nests with a named
 * savepoint; otherwise it begins and owns a new transaction. Callers commit or roll back through
 * the returned scope, and a rollback also clears the change tracker so entities from the undone
 * work are not saved by a later SaveChanges.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.RuleEngine.Abstractions;
using Microsoft.EntityFrameworkCore.Storage;

namespace Alnerio.Application.Automation.Services;

public sealed class RuleUnitOfWork : IRuleUnitOfWork
{
    private readonly ITenantDbContext _db;
    public RuleUnitOfWork(ITenantDbContext db) => _db = db;

    public async Task<IRuleUnitOfWorkScope> BeginAsync(CancellationToken ct)
    {
        var outer = _db.Database.CurrentTransaction;
        if (outer is not null)
        {
            // savepoint name must be a plain identifier (<= 63 chars, alnum + underscore)
            var name = $"rule_{Guid.NewGuid():N}"[..17];
            await outer.CreateSavepointAsync(name, ct);
            return new Savepoint(_db, outer, name);
        }
        var tx = await _db.Database.BeginTransactionAsync(ct);
        return new Own(_db, tx);
    }

    private sealed class Own(ITenantDbContext db, IDbContextTransaction tx)
        : IRuleUnitOfWorkScope, IAsyncDisposable
    {
        public Task CommitAsync(CancellationToken ct) => tx.CommitAsync(ct);
        public async Task RollbackAsync(CancellationToken ct)
        {
            await tx.RollbackAsync(ct);
            db.ChangeTracker.Clear();
        }
        // Intentionally no staged SaveChanges on dispose: a forgotten commit must roll back,
        // not persist a half-finished rule.
        public ValueTask DisposeAsync() => tx.DisposeAsync();
    }

    private sealed class Savepoint(ITenantDbContext db, IDbContextTransaction outer, string name)
        : IRuleUnitOfWorkScope, IAsyncDisposable
    {
        /// <summary>
        /// Releasing keeps the work inside the outer transaction, which alone decides whether it
        /// persists.
        /// </summary>
        public Task CommitAsync(CancellationToken ct) => outer.ReleaseSavepointAsync(name, ct);
        public async Task RollbackAsync(CancellationToken ct)
        {
            await outer.RollbackToSavepointAsync(name, ct);
            db.ChangeTracker.Clear();
        }
        /// <summary>
        /// The outer transaction belongs to whoever began it, so disposing this scope leaves it
        /// open.
        /// </summary>
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
