using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations;

/// <inheritdoc />
[DbContext(typeof(SqliteDbContext))]
[Migration("20261017090722_AddTicketTypeRequiredEntityTypes")]
public partial class AddTicketTypeRequiredEntityTypes : Migration
{
}
