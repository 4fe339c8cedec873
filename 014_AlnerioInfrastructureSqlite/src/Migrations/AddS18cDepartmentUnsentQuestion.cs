using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Alnerio.Infrastructure.Sqlite.Migrations;

/// <summary>
/// Adds the nullable <c>Department.ConfirmUnsentBeforePay</c> column: the Department-level master
/// switch for the pre-pay unsent-check confirm modal (NULL = INHERIT the org-level setting).
/// </summary>
[DbContext(typeof(SqliteDbContext))]
[Migration("20261028165111_AddS18cDepartmentUnsentQuestion")]
public partial class AddS18cDepartmentUnsentQuestion : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable with no default, so existing rows get NULL and keep inheriting the org-level
        // setting; a non-null default would silently override it for every department. SQLite
        // stores the bool as INTEGER 0/1.
        migrationBuilder.AddColumn<bool>(
            name: "ConfirmUnsentBeforePay",
            table: "departments",
            type: "INTEGER",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards any per-department overrides; departments fall back to the
        // org-level setting.
        migrationBuilder.DropColumn(
            name: "ConfirmUnsentBeforePay",
            table: "departments");
    }
}
