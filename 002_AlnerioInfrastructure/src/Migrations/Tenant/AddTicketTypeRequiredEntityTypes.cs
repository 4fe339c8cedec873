/*
 * Entity Framework Core migration for the tenant database schema. Up adds a required text column
 * to tickets, an optional uuid column to ticket entity links, and a new table that pairs ticket
 * types with entity types, carrying a tenant id and a sort order. Down undoes each of these steps
 * in reverse order.
 */
#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Alnerio.Infrastructure.Persistence.TenantDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261017090709_AddTicketTypeRequiredEntityTypes")]
    public partial class AddTicketTypeRequiredEntityTypes : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The column is NOT NULL, so existing ticket rows take the empty-string default when
            // it is added.
            migrationBuilder.AddColumn<string>(
                name: "details_required_entity_type_ids",
                table: "tickets",
                type: "text",
                nullable: false,
                defaultValue: "");

            // Nullable, so existing link rows need no value; no foreign key or index is created
            // for it here.
            migrationBuilder.AddColumn<System.Guid>(
                name: "EntityTypeId",
                table: "ticket_entity_links",
                type: "uuid",
                nullable: true);

            migrationBuilder.CreateTable(
                name: "ticket_type_required_entity_types",
                columns: table => new
                {
                    Id = table.Column<System.Guid>(type: "uuid", nullable: false),
                    TicketTypeId = table.Column<System.Guid>(type: "uuid", nullable: false),
                    EntityTypeId = table.Column<System.Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<System.Guid>(type: "uuid", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ticket_type_required_entity_types", x => x.Id);
                    // Cascade means deleting an entity type also deletes the requirement rows that
                    // point at it.
                    table.ForeignKey(
                        name: "FK_ticket_type_required_entity_types_entity_types_EntityTypeId",
                        column: x => x.EntityTypeId,
                        principalTable: "entity_types",
                        principalColumn: "Id",
                        onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Cascade);
                    // Deleting a ticket type likewise deletes all of its requirement rows.
                    table.ForeignKey(
                        name: "FK_ticket_type_required_entity_types_ticket_types_TicketTypeId",
                        column: x => x.TicketTypeId,
                        principalTable: "ticket_types",
                        principalColumn: "Id",
                        onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Cascade);
                });

            // Supports lookups and cascade deletes from entity_types, which the composite index
            // below cannot serve because it leads with TicketTypeId.
            migrationBuilder.CreateIndex(
                name: "IX_ticket_type_required_entity_types_EntityTypeId",
                table: "ticket_type_required_entity_types",
                column: "EntityTypeId");

            // A ticket type can list a given entity type at most once; TenantId and SortOrder are
            // not part of this key.
            migrationBuilder.CreateIndex(
                name: "IX_ticket_type_required_entity_types_TicketTypeId_EntityTypeId",
                table: "ticket_type_required_entity_types",
                columns: new[] { "TicketTypeId", "EntityTypeId" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its keys and indexes, so they need no separate
            // drops.
            migrationBuilder.DropTable(
                name: "ticket_type_required_entity_types");

            // Any values stored in these columns are lost on rollback.
            migrationBuilder.DropColumn(
                name: "details_required_entity_type_ids",
                table: "tickets");

            migrationBuilder.DropColumn(
                name: "EntityTypeId",
                table: "ticket_entity_links");
        }
    }
}
