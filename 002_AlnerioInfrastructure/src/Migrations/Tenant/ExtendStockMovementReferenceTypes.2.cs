using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Alnerio.Infrastructure.Persistence;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant;

[DbContext(typeof(TenantDbContext))]
[Migration("20261003095546_ExtendStockMovementReferenceTypes")]
public partial class ExtendStockMovementReferenceTypes : Migration { }
