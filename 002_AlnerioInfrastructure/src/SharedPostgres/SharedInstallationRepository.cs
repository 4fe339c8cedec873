/*
 * Reads and records the installation manifest through the catalog EF Core context. Added manifests
 * are only tracked until SaveAsync writes them.
 */
using Alnerio.Domain.SharedDatabase;
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Infrastructure.SharedPostgres;

public sealed class SharedInstallationRepository : ISharedInstallationRepository
{
    private readonly CatalogDbContext _catalog;

    public SharedInstallationRepository(CatalogDbContext catalog) => _catalog = catalog;

    /// <summary>
    /// No ordering is applied, so with several rows which one returns is up to the database. With
    /// none, the result is null.
    /// </summary>
    public Task<SharedInstallationManifest?> GetAsync(CancellationToken ct = default) =>
        _catalog.SharedInstallationManifests.FirstOrDefaultAsync(ct);

    public async Task AddAsync(SharedInstallationManifest manifest, CancellationToken ct = default) =>
        await _catalog.SharedInstallationManifests.AddAsync(manifest, ct);

    public Task SaveAsync(CancellationToken ct = default) => _catalog.SaveChangesAsync(ct);
}
