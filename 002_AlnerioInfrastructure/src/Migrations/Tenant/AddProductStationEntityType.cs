/*
 * Declares an EF Core migration for TenantDbContext; the Migration attribute's timestamp-prefixed
 * id sets its place in the order migrations are applied.
 */
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Alnerio.Infrastructure.Migrations.Tenant;

[DbContext(typeof(TenantDbContext))]
[Migration("20261019082542_AddProductStationEntityType")]
public partial class AddProductStationEntityType : Migration
{
    /// <summary>
    /// EF Core creates migration instances through this parameterless constructor.
    /// </summary>
    public AddProductStationEntityType()
    {
    }
}
