#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Alnerio.Infrastructure.Sqlite.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Alnerio.Infrastructure.Sqlite.Persistence;

/// <inheritdoc />
[DbContext(typeof(SqliteDbContext))]
[Migration("20261001233759_AddDepartments")]
public partial class AddDepartments : Migration
{
}
