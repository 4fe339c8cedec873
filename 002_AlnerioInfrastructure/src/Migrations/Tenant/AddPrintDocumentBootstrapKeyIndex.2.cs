/*
 * Registers an Entity Framework Core migration for the tenant database; its migration ID sorts it
 * among other migrations and is recorded once applied.
 */
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    // Binding to TenantDbContext makes only that context's migrator pick up this migration.
    [DbContext(typeof(TenantDbContext))]
#pragma warning disable CA1711
    [Migration("20261019074355_AddPrintDocumentBootstrapKeyIndex")]
    public partial class AddPrintDocumentBootstrapKeyIndex : Migration
#pragma warning restore CA1711
    {
    }
}
