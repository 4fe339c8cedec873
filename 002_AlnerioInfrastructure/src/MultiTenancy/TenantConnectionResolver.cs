/*
 * Turns a tenant id into a database connection string and keeps the chosen string for the current
 * async flow. ResolveAsync opens a fresh service scope, reads the tenant's row from the
 * provisioning context, checks the host against the configured allowlist and the name prefix,
 * decrypts the credentials and builds the string. It caches that string per tenant with a sliding
 * expiry. The caller then hands the result to SetCurrentConnectionString so later code on the same
 * flow reads it through GetCurrentConnectionString, and InvalidateCache drops a cached entry so
 * the next resolve rereads the row.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Identity.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Alnerio.Infrastructure.MultiTenancy;

public class TenantConnectionResolver : ITenantConnectionResolver
{
    // AsyncLocal so each request flow gets its own value
    private static readonly AsyncLocal<string?> _currentConnectionString = new();

    private readonly IMemoryCache _cache;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICredentialEncryptionService _encryption;
    private readonly TenantDatabaseOptions _options;
    private readonly ILogger<TenantConnectionResolver> _logger;

    public TenantConnectionResolver(
        IOptions<TenantDatabaseOptions> options,
        IMemoryCache cache,
        IServiceScopeFactory scopeFactory,
        ICredentialEncryptionService encryption,
        ILogger<TenantConnectionResolver> logger)
    {
        _options = options.Value;
        _cache = cache;
        _scopeFactory = scopeFactory;
        _encryption = encryption;
        _logger = logger;
    }

    /// <summary>
    /// Returns null on a flow where nothing was set, for example before the middleware ran; the
    /// null-forgiving operator does not guard that.
    /// </summary>
    public string GetCurrentConnectionString()
        => _currentConnectionString.Value!;

    public void SetCurrentConnectionString(string connectionString)
    {
        _currentConnectionString.Value = connectionString;
    }

    public async Task<string> ResolveAsync(Guid tenantId, CancellationToken ct = default)
    {
        var cacheKey = $"tenant-conn-{tenantId}";
        // The factory runs only on a cache miss; GetOrCreateAsync takes no lock, so two concurrent
        // misses for one tenant may both query and decrypt.
        return await _cache.GetOrCreateAsync(cacheKey, async entry =>
        {
            // Each hit resets the timer, so with the default 30 minutes an entry used every few
            // minutes stays cached until InvalidateCache removes it.
            entry.SlidingExpiration = TimeSpan.FromMinutes(_options.ConnectionCacheMinutes);

            // The resolver opens its own scope to obtain the scoped provisioning context and
            // disposes it when the factory returns.
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IProvisioningDbContext>();

            var tenantDb = await db.TenantDatabases.AsNoTracking()
                .FirstOrDefaultAsync(t => t.TenantId == tenantId, ct)
                ?? throw new InvalidOperationException($"No database entry for tenant {tenantId}");

            // List<string>.Contains is an ordinal, case-sensitive match, so "DB1" does not match
            // an allowed "db1"; with an empty list every tenant fails here.
            if (!_options.AllowedHosts.Contains(tenantDb.ServerHost))
                throw new InvalidOperationException($"Host '{tenantDb.ServerHost}' not in allowlist");

            // StartsWith with no comparison argument compares using the current culture.
            if (!tenantDb.DatabaseName.StartsWith("pos_tenant_"))
                throw new InvalidOperationException($"Invalid database name: {tenantDb.DatabaseName}");

            // The KekId stored on the row goes with the ciphertext to Decrypt, and the returned
            // pair is spliced into the string unescaped.
            var (username, password) = _encryption.Decrypt(tenantDb.EncryptedCredentials, tenantDb.KekId);

            _logger.LogDebug("Resolved connection for tenant {TenantId} → {Database}", tenantId, tenantDb.DatabaseName);

            return $"Host={tenantDb.ServerHost};Port={tenantDb.ServerPort};Database={tenantDb.DatabaseName};" +
                   $"Username={username};Password={password};" +
                   $"Maximum Pool Size={_options.MaxPoolSizePerTenant};" +
                   $"Include Error Detail=true";
        });
    }

    /// <summary>
    /// Uses the same key format as ResolveAsync; a string already set on a running flow is left as
    /// it is.
    /// </summary>
    public void InvalidateCache(Guid tenantId)
    {
        _cache.Remove($"tenant-conn-{tenantId}");
        _logger.LogInformation("Cache invalidated for tenant {TenantId}", tenantId);
    }
}
