using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    public partial class AddTicketTypeRequiredEntityTypes : Migration
    {
    }
}
