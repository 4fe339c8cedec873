#pragma warning disable SA1600, CS0618 // generated

using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations;

[DbContext(typeof(SqliteDbContext))]
[Migration("20261012223352_AddPurchaseInvoiceRequestHash")]
public partial class AddPurchaseInvoiceRequestHash
    : Migration
{
}
