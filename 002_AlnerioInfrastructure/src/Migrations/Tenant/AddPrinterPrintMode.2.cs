using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Alnerio.Infrastructure.Persistence;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant;

public partial class AddPrinterPrintMode : Migration
{
}
