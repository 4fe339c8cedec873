using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations;

[DbContext(typeof(SqliteDbContext))]
[Migration("20261016101145_AddScaleBarcodes")]
public partial class AddScaleBarcodes : Migration
{
}
