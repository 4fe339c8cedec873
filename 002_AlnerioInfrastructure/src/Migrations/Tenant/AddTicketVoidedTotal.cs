using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using Alnerio.Infrastructure.Persistence;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    [DbContext(typeof(Alnerio.Infrastructure.Persistence.TenantDbContext))]
    [Migration("20261004184056_AddTicketVoidedTotal")]
    public partial class AddTicketVoidedTotal : Migration
    {
    }
}
