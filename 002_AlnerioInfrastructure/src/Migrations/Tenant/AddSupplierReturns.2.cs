using Microsoft.EntityFrameworkCore.Migrations;
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant;

[DbContext(typeof(TenantDbContext))]
[Migration("20261012193940_AddSupplierReturns")]
/// <inheritdoc />
public partial class AddSupplierReturns : Migration
{
}
