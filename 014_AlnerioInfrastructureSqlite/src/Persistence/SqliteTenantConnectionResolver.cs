using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Infrastructure.Sqlite.Persistence;

/// <summary>
/// Desktop connection resolver: the desktop keeps every tenant in its one SQLite database, so
/// each tenant resolves to that database's connection string and there is nothing to cache.
/// </summary>
public sealed class SqliteTenantConnectionResolver : ITenantConnectionResolver
{
    private string _connectionString;

    public SqliteTenantConnectionResolver(string connectionString)
    {
        _connectionString = connectionString;
    }

    public string GetCurrentConnectionString() => _connectionString;

    public void SetCurrentConnectionString(string connectionString) => _connectionString = connectionString;

    public Task<string> ResolveAsync(Guid tenantId, CancellationToken ct = default) => Task.FromResult(_connectionString);

    public void InvalidateCache(Guid tenantId)
    {
    }
}
