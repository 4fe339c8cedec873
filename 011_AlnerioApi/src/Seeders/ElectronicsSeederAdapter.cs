using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Api.Seeders;

/// <summary>
/// Adapter: packages <see cref="ElectronicsVerticalSeeder"/> as an <see cref="IVerticalSeeder"/>
/// so <c>SetupCompleteHandler</c> can dispatch without referencing the Api project.
/// </summary>
public class ElectronicsSeederAdapter(ITenantDbContext db) : IVerticalSeeder
{
    /// <summary>
    /// Matched against the tenant's business type to pick this seeder, so the string must stay
    /// exactly "electronics" in lowercase.
    /// </summary>
    public string BusinessType => "electronics";

    public Task SeedAsync(Guid tenantId, Guid branchId, CancellationToken ct)
        => ElectronicsVerticalSeeder.SeedAsync(tenantId, branchId, db, ct);
}
