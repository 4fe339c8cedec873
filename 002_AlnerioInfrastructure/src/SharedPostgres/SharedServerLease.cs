namespace Alnerio.Infrastructure.SharedPostgres;

/// <summary>
/// The single-server reservation of a shared installation: the manifest's lease generation taken
/// by this server, and the PostgreSQL session lock that keeps any other server out while it lives.
/// </summary>
public sealed class SharedServerLease : IAsyncDisposable
{
    private readonly PostgresAdvisoryLock _lock;

    internal SharedServerLease(Guid serverId, long generation, PostgresAdvisoryLock sessionLock)
    {
        ServerId = serverId;
        Generation = generation;
        _lock = sessionLock;
    }

    public Guid ServerId { get; }
    public long Generation { get; }

    public ValueTask DisposeAsync() => _lock.DisposeAsync();
}

/// <summary>
/// Takes and releases the single-server lease: the runtime lease lock first (held by another
/// server means no lease), then the lease recorded on the installation manifest.
/// </summary>
public sealed class SharedServerLeaseService
{
    private readonly ISharedInstallationRepository _repository;

    public SharedServerLeaseService(ISharedInstallationRepository repository) => _repository = repository;

    /// <summary>Null when another server holds the installation, or there is no manifest.</summary>
    public async Task<SharedServerLease?> TryAcquireAsync(
        string connectionString, Guid serverId, DateTime nowUtc, CancellationToken ct = default)
    {
        var sessionLock = await PostgresAdvisoryLock.TryAcquireAsync(
            connectionString, PostgresAdvisoryLock.RuntimeLeaseKey, ct);
        if (sessionLock is null)
            return null;

        try
        {
            var manifest = await _repository.GetAsync(ct);
            if (manifest is null)
            {
                await sessionLock.DisposeAsync();
                return null;
            }

            // The lock is ours, so any server still named on the manifest has lost its session.
            var generation = manifest.AcquireLease(serverId, nowUtc);
            await _repository.SaveAsync(ct);
            return new SharedServerLease(serverId, generation, sessionLock);
        }
        catch
        {
            await sessionLock.DisposeAsync();
            throw;
        }
    }

    /// <summary>Clears the manifest's lease if it is still this one, then ends the lock session.</summary>
    public async Task ReleaseAsync(SharedServerLease lease, DateTime nowUtc, CancellationToken ct = default)
    {
        try
        {
            var manifest = await _repository.GetAsync(ct);
            if (manifest is not null &&
                manifest.ActiveServerId == lease.ServerId &&
                manifest.LeaseGeneration == lease.Generation)
            {
                manifest.ReleaseLease(nowUtc);
                await _repository.SaveAsync(ct);
            }
        }
        finally
        {
            await lease.DisposeAsync();
        }
    }
}
