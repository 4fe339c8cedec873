/*
 * Adds a nullable decimal column, DrawnUnitFactor, to PrintLayoutSetupDrawnTypes and then fills it
 * for two rows picked by their Code value. Down drops the column again, along with any values
 * stored in it. The column must exist before the UpdateData calls run, so the order of steps in Up
 * matters.
 */
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <summary>
    /// 新增抽出成分單位換算係數欄位。
    /// 變動範圍：PrintLayoutSetupDrawnTypes 新增 DrawnUnitFactor（decimal? 可空）。
    /// </summary>
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20261028224922_AddS18dDrawnUnitFactor")]
    public partial class AddS18dDrawnUnitFactor : Migration
    {
        /// <summary>
        /// 新增 DrawnUnitFactor 欄位（可空）。
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is stored as TEXT because SQLite has no native decimal type. It is
            // nullable so existing rows can stay null without needing a default.
            migrationBuilder.AddColumn<decimal>(
                name: "DrawnUnitFactor",
                table: "PrintLayoutSetupDrawnTypes",
                type: "TEXT",
                nullable: true);

            // UpdateData issues an UPDATE matched on Code. If no row has this code, zero rows
            // change and no error is raised.
            migrationBuilder.UpdateData(
                table: "PrintLayoutSetupDrawnTypes",
                keyColumn: "Code",
                keyValue: "one_finish_cloth",
                column: "DrawnUnitFactor",
                value: 0.954m);

            // Rows whose Code matches neither seeded value keep DrawnUnitFactor as null.
            migrationBuilder.UpdateData(
                table: "PrintLayoutSetupDrawnTypes",
                keyColumn: "Code",
                keyValue: "two_finish_cloth",
                column: "DrawnUnitFactor",
                value: 1.059m);
        }

        /// <summary>
        /// 回退：移除 DrawnUnitFactor 欄位。
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards the seeded factors. Reapplying Up writes them again.
            migrationBuilder.DropColumn(
                name: "DrawnUnitFactor",
                table: "PrintLayoutSetupDrawnTypes");
        }
    }
}
