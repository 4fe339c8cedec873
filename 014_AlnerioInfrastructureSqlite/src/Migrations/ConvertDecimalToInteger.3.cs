#nullable disable

using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20260330214041_ConvertDecimalToInteger")]
    /// <inheritdoc />
    public partial class ConvertDecimalToInteger : Migration
    {
    }
}
