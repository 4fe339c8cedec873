#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations;

using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

/// <inheritdoc />
public partial class AddStatusMoneyEffects : Migration
{
    /// <summary>
    /// Adds the additive <c>MoneyEffectsJson</c> column to the <c>StatusDefinitionEntity</c> table. The
    /// column is nullable with no default, so existing status rows stay valid and simply carry no
    /// money effects until they are set.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // SQLite can add a nullable column without a default through a plain ALTER TABLE, with no
        // table rebuild. A NOT NULL column would need a default, and the JSON is stored as TEXT.
        migrationBuilder.AddColumn<string>(
            name: "MoneyEffectsJson",
            table: "StatusDefinitionEntity",
            type: "TEXT",
            nullable: true);
    }
}
