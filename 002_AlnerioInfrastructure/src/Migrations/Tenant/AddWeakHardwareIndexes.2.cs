using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant;

[DbContext(typeof(Alnerio.Infrastructure.Persistence.TenantDbContext))]
[Migration("20261005062557_AddWeakHardwareIndexes")]
/// <inheritdoc />
public partial class AddWeakHardwareIndexes : Migration
{
}
