/*
 * Adds a required integer KdsDisplaySequence column to the kds_tickets table of the tenant
 * database through an EF Core migration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Alnerio.Infrastructure.Persistence;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant;

/// <summary>
/// These attributes bind the migration to TenantDbContext and give the ID that EF Core uses to
/// order and record it.
/// </summary>
[DbContext(typeof(TenantDbContext))]
[Migration("20261001141316_AddKdsTicketDisplayNumber")]
public class AddKdsTicketDisplayNumber : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Existing rows receive 0, since a non-nullable column cannot be added to a filled table
        // without a default.
        migrationBuilder.AddColumn<int>(
            name: "KdsDisplaySequence",
            table: "kds_tickets",
            type: "integer",
            nullable: false,
            defaultValue: 0);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
