/*
 * Registers this partial migration class with Entity Framework Core, binding it to the tenant
 * database context under its migration identifier.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant;

[DbContext(typeof(Alnerio.Infrastructure.Persistence.TenantDbContext))]
[Migration("20261016053726_AddTicketStatusGroups")]
public partial class AddTicketStatusGroups : Migration
{
    /// <summary>
    /// Takes no arguments and does nothing, so Entity Framework Core can create the migration
    /// through reflection.
    /// </summary>
    public AddTicketStatusGroups() { }
}
