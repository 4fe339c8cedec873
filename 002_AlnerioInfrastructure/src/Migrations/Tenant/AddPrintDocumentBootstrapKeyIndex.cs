using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <summary>
    /// Adds a unique partial index on (TenantId, BootstrapKey).
    ///
    /// Existing non-NULL duplicate BootstrapKeys are cleared before creating
    /// the unique index. The oldest duplicate (by CreatedAt, then Id) keeps
    /// its key; the other rows get NULL.
    ///
    /// NULL BootstrapKeys are not part of the index, so they may repeat.
    /// </summary>
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(Alnerio.Infrastructure.Persistence.TenantDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20261019074355_AddPrintDocumentBootstrapKeyIndex")]
    public partial class AddPrintDocumentBootstrapKeyIndex : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A row is cleared only when an older row (earlier CreatedAt, or same CreatedAt and
            // lower Id) in the same tenant has the same key, so exactly one row per key keeps it.
            // Example: rows Id 3 and 5 with equal CreatedAt and key "k" leave "k" on Id 3. This
            // must run before the index is created, or creation fails on the duplicates.
            migrationBuilder.Sql("""
                UPDATE print_documents
                SET "BootstrapKey" = NULL
                WHERE "BootstrapKey" IS NOT NULL
                  AND EXISTS (
                    SELECT 1
                    FROM print_documents o
                    WHERE o."TenantId" = print_documents."TenantId"
                      AND o."BootstrapKey" = print_documents."BootstrapKey"
                      AND (o."CreatedAt" < print_documents."CreatedAt"
                           OR (o."CreatedAt" = print_documents."CreatedAt"
                               AND o."Id" < print_documents."Id"))
                  );
                """, suppressTransaction: false);

            // Rows with a NULL key fall outside the filter, so many such rows per tenant stay
            // allowed.
            migrationBuilder.CreateIndex(
                name: "ix_print_documents_tenant_bootstrap_key",
                table: "print_documents",
                columns: ["TenantId", "BootstrapKey"],
                unique: true,
                filter: "\"BootstrapKey\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops only the index; keys cleared in Up stay NULL.
            migrationBuilder.DropIndex(name: "ix_print_documents_tenant_bootstrap_key", table: "print_documents");
        }
    }
}
