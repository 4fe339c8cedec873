#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Alnerio.Infrastructure.Sqlite.Persistence;

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20261016053741_AddTicketStatusGroups")]
    public partial class AddTicketStatusGroups : Migration
    {
    }
}
