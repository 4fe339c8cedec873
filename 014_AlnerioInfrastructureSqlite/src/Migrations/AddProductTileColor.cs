/*
 * Adds a nullable TileColor text column, capped at 16 characters, to the products table; Up
 * applies it and Down removes it on rollback.
 */
namespace Alnerio.Infrastructure.Sqlite.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(Alnerio.Infrastructure.Sqlite.Persistence.SqliteDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20261005110107_AddProductTileColor")]
public partial class AddProductTileColor : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // Being nullable, existing product rows simply get null, so no default value is needed.
        migrationBuilder.AddColumn<string>(
            name: "TileColor",
            table: "products",
            type: "TEXT",
            maxLength: 16,
            nullable: true);
    }
    protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // Rolling back deletes any tile colors already stored.
        migrationBuilder.DropColumn("TileColor", "products");
    }
}
