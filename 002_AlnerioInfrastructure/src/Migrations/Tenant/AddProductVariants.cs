using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Alnerio.Infrastructure.Persistence;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    [DbContext(typeof(TenantDbContext))]
    [Migration("20260906011816_AddProductVariants")]
    public partial class AddProductVariants : Migration
    {
    }
}
