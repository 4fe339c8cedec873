using Microsoft.EntityFrameworkCore.Infrastructure;
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant;

/// <inheritdoc />
[DbContext(typeof(TenantDbContext))]
[Migration("20260504025515_AddDeviceSnapshots")]
public partial class AddDeviceSnapshots : Migration
{
}
