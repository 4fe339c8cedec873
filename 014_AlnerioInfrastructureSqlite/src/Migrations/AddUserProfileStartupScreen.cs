/*
 * Adds a nullable StartupScreen text column to the user_profiles table for the SQLite store. Down
 * removes the column again, so the two methods undo each other.
 */
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20260930010330_AddUserProfileStartupScreen")]
    public partial class AddUserProfileStartupScreen : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing profile rows get NULL and need no default value; SQLite does
            // not itself enforce the 32-character limit on a TEXT column.
            migrationBuilder.AddColumn<string>(
                name: "StartupScreen",
                table: "user_profiles",
                type: "TEXT",
                maxLength: 32,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored startup screen value, so rolling back
            // loses that data.
            migrationBuilder.DropColumn(
                name: "StartupScreen",
                table: "user_profiles");
        }
    }
}
