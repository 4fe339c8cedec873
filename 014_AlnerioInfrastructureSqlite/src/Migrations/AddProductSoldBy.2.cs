using Microsoft.EntityFrameworkCore.Migrations;

namespace Alnerio.Infrastructure.Sqlite.Migrations;

public partial class AddProductSoldBy : Migration
{
}
