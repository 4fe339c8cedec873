/*
 * Adds a required SoldBy text column to the products table when applied and removes it again when
 * rolled back, so Down exactly undoes Up.
 */
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <inheritdoc />
    public partial class AddProductSoldBy : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, existing product rows need a value; the database
            // fills them with "each", and values longer than 50 characters are rejected.
            migrationBuilder.AddColumn<string>(
                name: "SoldBy",
                table: "products",
                type: "character varying(50)",
                maxLength: 50,
                nullable: false,
                defaultValue: "each");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any SoldBy values stored since Up ran are lost when the column is dropped.
            migrationBuilder.DropColumn(
                name: "SoldBy",
                table: "products");
        }
    }
}
