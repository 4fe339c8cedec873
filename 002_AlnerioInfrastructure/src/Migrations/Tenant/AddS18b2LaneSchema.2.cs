using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <inheritdoc />
    [DbContext(typeof(Alnerio.Infrastructure.Persistence.TenantDbContext))]
    [Migration("20261028135810_AddS18b2LaneSchema")]
    public partial class AddS18b2LaneSchema : Migration
    {
    }
}
