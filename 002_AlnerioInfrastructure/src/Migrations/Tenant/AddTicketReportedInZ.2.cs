using Microsoft.EntityFrameworkCore.Migrations;

namespace Alnerio.Infrastructure.Migrations.Tenant;

/// <inheritdoc />
public partial class AddTicketReportedInZ : Migration
{
}
