using Alnerio.Domain.SharedDatabase;

namespace Alnerio.Infrastructure.SharedPostgres;

/// <summary>
/// Persistence port for the shared database's single installation identity row.
///
/// It spans the SHARED database rather than the per-tenant one, so it is deliberately not part of the
/// tenant-scoped repository surface.
/// </summary>
public interface ISharedInstallationRepository
{
    /// <summary>The installation identity, or null when this database has not been initialised.</summary>
    Task<SharedInstallationManifest?> GetAsync(CancellationToken ct = default);

    /// <summary>Records the identity created when this shared database was initialised.</summary>
    Task AddAsync(SharedInstallationManifest manifest, CancellationToken ct = default);

    /// <summary>Flushes tracked changes.</summary>
    Task SaveAsync(CancellationToken ct = default);
}
