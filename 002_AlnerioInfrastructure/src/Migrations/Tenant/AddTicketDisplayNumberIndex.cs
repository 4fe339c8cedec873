#nullable disable

using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <inheritdoc />
    [DbContext(typeof(TenantDbContext))]
    [Migration("20261001055630_AddTicketDisplayNumberIndex")]
    public partial class AddTicketDisplayNumberIndex : Migration
    {
    }
}
