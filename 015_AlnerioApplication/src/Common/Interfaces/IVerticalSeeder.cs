namespace Alnerio.Application.Common.Interfaces;

/// <summary>Seeds a business type's sample data into a new tenant.</summary>
public interface IVerticalSeeder
{
    string BusinessType { get; }
    Task SeedAsync(Guid tenantId, Guid branchId, CancellationToken ct);
}
