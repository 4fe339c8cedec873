using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Alnerio.Infrastructure.Sqlite.Persistence;

namespace Alnerio.Infrastructure.Sqlite.Migrations;

[DbContext(typeof(SqliteDbContext))]
[Migration("20260504210704_AddPrinterPrintMode")]
public partial class AddPrinterPrintMode : Migration { }
