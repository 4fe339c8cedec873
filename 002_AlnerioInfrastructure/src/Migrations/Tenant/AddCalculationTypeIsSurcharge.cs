/*
 * Entity Framework Core migration for the tenant database that adds a required boolean IsSurcharge
 * column to calculation_types, then flags matching existing rows as surcharges with raw SQL. Down
 * removes the column again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Alnerio.Infrastructure.Persistence;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    [DbContext(typeof(TenantDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261004090349_AddCalculationTypeIsSurcharge")]
    public partial class AddCalculationTypeIsSurcharge : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills every existing row so the NOT NULL constraint holds, and the
            // column must exist before the UPDATE below can set it.
            migrationBuilder.AddColumn<bool>(
                name: "IsSurcharge",
                table: "calculation_types",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Seed: existing seeded service calc type gets IsSurcharge=true.
            // Match by NameEn or NameAr and not-already-tax. Idempotent.
            migrationBuilder.Sql(@"
UPDATE calculation_types
SET ""IsSurcharge"" = true
WHERE ""IsTax"" = false
  AND (""NameAr"" = 'خدمة' OR ""NameEn"" = 'Service 12%');
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every surcharge flag, including any set after seeding.
            // Reapplying Up restores only rows matching the seed names.
            migrationBuilder.DropColumn(
                name: "IsSurcharge",
                table: "calculation_types");
        }
    }
}
