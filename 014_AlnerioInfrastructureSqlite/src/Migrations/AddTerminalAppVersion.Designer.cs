using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20260928055606_AddTerminalAppVersion")]
    public partial class AddTerminalAppVersion : Migration
    {
    }
}
