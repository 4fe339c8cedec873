using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Alnerio.Infrastructure.Sqlite.Migrations;

[DbContext(typeof(SqliteDbContext))]
internal partial class SqliteDbContextModelSnapshot : ModelSnapshot
{
}
