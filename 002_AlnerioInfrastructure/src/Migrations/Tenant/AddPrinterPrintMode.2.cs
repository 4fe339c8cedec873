using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Alnerio.Infrastructure.Persistence;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant;

[DbContext(typeof(TenantDbContext))]
[Migration("20260504210630_AddPrinterPrintMode")]
public partial class AddPrinterPrintMode : Migration
{
}
