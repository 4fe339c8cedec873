using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant;

[DbContext(typeof(Persistence.TenantDbContext))]
[Migration("20260910141914_AddEntityScreenItemSortOrder")]
public partial class AddEntityScreenItemSortOrder : Migration
{
}
