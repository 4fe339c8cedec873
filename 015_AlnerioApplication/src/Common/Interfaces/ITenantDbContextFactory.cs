namespace Alnerio.Application.Common.Interfaces;

/// <summary>Creates a tenant context over a given connection; the caller owns and disposes it.</summary>
public interface ITenantDbContextFactory
{
    ITenantDbContext Create(string connectionString);
}
