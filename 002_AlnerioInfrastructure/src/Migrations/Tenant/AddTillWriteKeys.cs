using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <inheritdoc />
    [DbContext(typeof(TenantDbContext))]
    [Migration("20261028061639_AddTillWriteKeys")]
    public partial class AddTillWriteKeys : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Key alone is the primary key, so a repeated key fails on insert even from another
            // till. FORCE applies the policy to the table owner as well, and rows whose TillId is
            // not among the ids visible in alnerio_tills can be neither read nor written. The index
            // serves lookups by till ordered by time.
            migrationBuilder.Sql("CREATE TABLE alnerio_tillwritekeys (\r\n    \"Key\" text NOT NULL,\r\n    \"TillId\" uuid NOT NULL,\r\n    \"Producer\" text NOT NULL,\r\n    \"ResultJson\" text NOT NULL,\r\n    \"CreatedAt\" timestamp with time zone NOT NULL,\r\n    CONSTRAINT \"PK_alnerio_tillwritekeys\" PRIMARY KEY (\"Key\")\r\n);\r\n\r\nCREATE INDEX \"IX_alnerio_tillwritekeys_TillId_CreatedAt\" ON alnerio_tillwritekeys (\"TillId\", \"CreatedAt\");\r\n\r\nALTER TABLE alnerio_tillwritekeys ENABLE ROW LEVEL SECURITY;\r\nALTER TABLE alnerio_tillwritekeys FORCE ROW LEVEL SECURITY;\r\n\r\nDROP POLICY IF EXISTS tenant_isolation ON alnerio_tillwritekeys;\r\nCREATE POLICY tenant_isolation ON alnerio_tillwritekeys\r\n    FOR ALL TO PUBLIC\r\n    USING (current_setting('alnerio.current_tenant', true) = '' OR \"TillId\"::text IN (SELECT id FROM alnerio_tills))\r\n    WITH CHECK (current_setting('alnerio.current_tenant', true) = '' OR \"TillId\"::text IN (SELECT id FROM alnerio_tills));");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its index and policy.
            migrationBuilder.Sql("DROP TABLE IF EXISTS alnerio_tillwritekeys;");
        }
    }
}
