using System.Data.Common;
using System.Runtime.CompilerServices;
using Alnerio.Application.Notifications;
using Alnerio.Domain.Common.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Alnerio.Infrastructure.Persistence;

/// <summary>
/// Pushes a notification to its recipient only once it is durably stored.
///
/// A push that fired on <c>SavingChanges</c> could deliver a notification row that an
/// enclosing transaction then rolls back. This interceptor records the added rows when the
/// save starts, and pushes them after the save when no transaction is open, or after the
/// transaction commits when one is.
///
/// The pending rows live in a weak table keyed by the context, so nothing here keeps a
/// context alive.
/// </summary>
public sealed class NotificationPushInterceptor : SaveChangesInterceptor, IDbTransactionInterceptor
{
    private readonly INotificationPush _push;
    private readonly ILogger<NotificationPushInterceptor> _logger;

    // Keyed by the saving context. The context is disposed after the save; a weak table does
    // not pin it.
    private readonly ConditionalWeakTable<DbContext, Pending> _pending = new();

    public NotificationPushInterceptor(INotificationPush push, ILogger<NotificationPushInterceptor> logger)
    {
        _push = push;
        _logger = logger;
    }

    /// <summary>
    /// Fires just before the save: records every <c>Added</c> notification entry.
    /// </summary>
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Capture(eventData.Context);
        return result;
    }

    /// <inheritdoc />
    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        Capture(eventData.Context);
        return ValueTask.FromResult(result);
    }

    /// <summary>
    /// After the save succeeds. When a transaction is open the rows are not committed yet, so
    /// the push is held until the transaction commits (<see cref="TransactionCommitted"/>).
    /// Without one, the rows are committed now and are pushed.
    /// </summary>
    /// <remarks>
    /// The push is best effort and never throws into the save or its transaction.
    /// </remarks>
    public override int SavedChanges(SaveChangesCompletedEventData eventData, int result)
    {
        var stored = Saved(eventData.Context);
        if (stored is not null)
        {
            // The sync path cannot await, so the push runs unobserved; PushSafelyAsync catches its
            // own failures, so nothing escapes as an unhandled task exception.
            PushSafelyAsync(stored, CancellationToken.None);
        }

        return result;
    }

    /// <inheritdoc />
    public override async ValueTask<int> SavedChangesAsync(
        SaveChangesCompletedEventData eventData,
        int result,
        CancellationToken cancellationToken = default)
    {
        var stored = Saved(eventData.Context);
        if (stored is not null)
        {
            await PushSafelyAsync(stored, cancellationToken);
        }

        return result;
    }

    /// <summary>
    /// A failed save commits nothing, so whatever it staged is dropped rather than left to
    /// ride along with a later, unrelated save.
    /// </summary>
    public override void SaveChangesFailed(DbContextErrorEventData eventData)
    {
        Drop(eventData.Context, saving: true);
    }

    /// <inheritdoc />
    public override Task SaveChangesFailedAsync(DbContextErrorEventData eventData, CancellationToken cancellationToken = default)
    {
        Drop(eventData.Context, saving: true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The rows held back inside the transaction are committed now, so they are pushed.
    /// </summary>
    public void TransactionCommitted(System.Data.Common.DbTransaction transaction, TransactionEndEventData eventData)
    {
        var stored = Committed(eventData.Context);
        if (stored is not null)
        {
            // Same unawaited best-effort push as the sync save path.
            PushSafelyAsync(stored, CancellationToken.None);
        }
    }

    /// <inheritdoc />
    public async Task TransactionCommittedAsync(
        System.Data.Common.DbTransaction transaction,
        TransactionEndEventData eventData,
        CancellationToken cancellationToken = default)
    {
        var stored = Committed(eventData.Context);
        if (stored is not null)
        {
            await PushSafelyAsync(stored, cancellationToken);
        }
    }

    /// <summary>
    /// A new transaction drops any rows still held for an earlier one.
    /// </summary>
    public DbTransaction TransactionStarted(DbConnection connection, TransactionEndEventData eventData, DbTransaction result)
    {
        Drop(eventData.Context, saving: false);
        return result;
    }

    /// <inheritdoc />
    public ValueTask<DbTransaction> TransactionStartedAsync(
        DbConnection connection,
        TransactionEndEventData eventData,
        DbTransaction result,
        CancellationToken cancellationToken = default)
    {
        Drop(eventData.Context, saving: false);
        return ValueTask.FromResult(result);
    }

    /// <summary>
    /// Nothing is delivered: the rows held for the transaction were never stored.
    /// </summary>
    public void TransactionRolledBack(System.Data.Common.DbTransaction transaction, TransactionEndEventData eventData)
    {
        Drop(eventData.Context, saving: false);
    }

    /// <inheritdoc />
    public Task TransactionRolledBackAsync(
        System.Data.Common.DbTransaction transaction,
        TransactionEndEventData eventData,
        CancellationToken cancellationToken = default)
    {
        Drop(eventData.Context, saving: false);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Records the rows this save will store, keyed by the context that owns the save, or
    /// touches nothing when none are <c>Added</c>.
    /// </summary>
    private void Capture(DbContext? context)
    {
        if (context is null)
        {
            return;
        }

        // Only Added entries count: an update or delete of an existing notification never triggers
        // a push.
        var rows = context.ChangeTracker.Entries<Notification>()
            .Where(entry => entry.State == EntityState.Added)
            .Select(entry => entry.Entity)
            .ToList();

        if (rows.Count == 0)
        {
            return;
        }

        // The lock guards a context reached from sync and async hooks; GetOrCreateValue is itself
        // thread-safe, the lists are not.
        var pending = _pending.GetOrCreateValue(context);
        lock (pending)
        {
            // AddRange rather than replace: a second Capture before SavedChanges appends its rows
            // as well.
            pending.Saving.AddRange(rows);
        }
    }

    /// <summary>
    /// After the database accepts the save, returns the rows stored in it. A save inside a
    /// transaction stored nothing yet, so its rows are held until the transaction commits; a
    /// save with none open stored them now.
    /// </summary>
    private List<Notification>? Saved(DbContext? context)
    {
        if (context is null || !_pending.TryGetValue(context, out var pending))
        {
            return null;
        }

        lock (pending)
        {
            if (pending.Saving.Count == 0)
            {
                return null;
            }

            // Copied before clearing so the caller pushes a list no later save can mutate.
            var stored = pending.Saving.ToList();
            pending.Saving.Clear();

            // Checked after the save, so a transaction opened by the caller keeps the rows until
            // TransactionCommitted.
            if (context.Database.CurrentTransaction is not null)
            {
                pending.AwaitingCommit.AddRange(stored);
                return null;
            }

            // With no transaction open, anything still held for an earlier transaction is
            // discarded here.
            pending.AwaitingCommit.Clear();
            return stored;
        }
    }

    /// <summary>
    /// On commit, returns the rows held for the transaction and clears them.
    /// </summary>
    private List<Notification>? Committed(DbContext? context)
    {
        if (context is null || !_pending.TryGetValue(context, out var pending))
        {
            return null;
        }

        lock (pending)
        {
            if (pending.AwaitingCommit.Count == 0)
            {
                return null;
            }

            // Cleared under the lock so a commit hook fired twice pushes the rows only once.
            var stored = pending.AwaitingCommit.ToList();
            pending.AwaitingCommit.Clear();
            return stored;
        }
    }

    /// <summary>
    /// Discards the staged rows: those of the save when <paramref name="saving"/> is set,
    /// otherwise those held for a transaction.
    /// </summary>
    private void Drop(DbContext? context, bool saving)
    {
        if (context is null || !_pending.TryGetValue(context, out var pending))
        {
            return;
        }

        lock (pending)
        {
            // Each flag clears one stage only: a failed save keeps the rows already held for the
            // open transaction, and a rollback keeps rows of a save still in flight.
            if (saving)
            {
                pending.Saving.Clear();
            }
            else
            {
                pending.AwaitingCommit.Clear();
            }
        }
    }

    /// <summary>
    /// Pushes the stored rows, best effort. A failure is logged and the poll covers it, so the
    /// save and its commit always succeed on the push's account.
    /// </summary>
    private async Task PushSafelyAsync(List<Notification> stored, CancellationToken ct)
    {
        try
        {
            // The token is passed on; a cancelled push is caught and logged like any other
            // failure.
            await _push.PushAsync(stored, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Could not push {Count} stored notification(s); the bell's poll will show them",
                stored.Count);
        }
    }

    /// <summary>
    /// One context's rows, in the two stages between detection and commit.
    /// </summary>
    private sealed class Pending
    {
        /// <summary>Detected on <c>SavingChanges</c>; stored by the next successful save.</summary>
        public List<Notification> Saving { get; } = new();

        /// <summary>Stored, but by a save inside a transaction that has not committed yet.</summary>
        public List<Notification> AwaitingCommit { get; } = new();
    }
}
