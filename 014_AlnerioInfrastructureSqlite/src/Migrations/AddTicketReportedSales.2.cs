namespace Alnerio.Infrastructure.Sqlite.Migrations;

using Microsoft.EntityFrameworkCore.Migrations;

public partial class AddTicketReportedSales : Migration { }
