namespace Alnerio.Application.Common.Interfaces;

/// <summary>Resolves the connection string of a tenant's database.</summary>
public interface ITenantConnectionResolver
{
    string GetCurrentConnectionString();
    void SetCurrentConnectionString(string connectionString);
    Task<string> ResolveAsync(Guid tenantId, CancellationToken ct = default);
}
