namespace Alnerio.Application.Common.Interfaces;

/// <summary>
/// Opens a consistent read view over the tenant database for a multi-query read; disposing the
/// handle ends it.
/// </summary>
public interface IReadSnapshot
{
    Task<IAsyncDisposable> BeginAsync(ITenantDbContext db, CancellationToken ct);
}
