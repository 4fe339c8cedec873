/*
 * Declares an Entity Framework Core migration for the tenant database context, which EF Core finds
 * by its attributes and orders by its migration id.
 */
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant;

[DbContext(typeof(TenantDbContext))]
[Migration("20261004182457_AddPaymentReason")]
public partial class AddPaymentReason : Migration
{
    /// <summary>
    /// EF Core creates migrations by reflection, which needs this parameterless constructor.
    /// </summary>
    public AddPaymentReason()
    {
    }
}
