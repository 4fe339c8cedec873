using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Alnerio.Infrastructure.Sqlite.Persistence;

namespace Alnerio.Infrastructure.Sqlite.Migrations;

[DbContext(typeof(SqliteDbContext))]
[Migration("20261012194002_AddSupplierReturns")]
public partial class AddSupplierReturns : Migration
{
}
