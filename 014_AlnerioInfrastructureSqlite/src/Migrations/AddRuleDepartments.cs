using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations;

[DbContext(typeof(SqliteDbContext))]
[Migration("20261012063850_AddRuleDepartments")]
public partial class AddRuleDepartments : Migration
{
}
