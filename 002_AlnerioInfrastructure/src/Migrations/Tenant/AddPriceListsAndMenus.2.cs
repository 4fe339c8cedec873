/*
 * Ties this migration to TenantDbContext and gives it the identifier Entity Framework Core uses to
 * order migrations and record them as applied.
 */
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Alnerio.Infrastructure.Migrations.Tenant;

[DbContext(typeof(TenantDbContext))]
[MigrationAttribute("20261018042905_AddPriceListsAndMenus")]
public partial class AddPriceListsAndMenus : Migration
{
    /// <summary>
    /// The migrations tooling creates migration classes through a parameterless constructor.
    /// </summary>
    public AddPriceListsAndMenus() { }
}
