#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Alnerio.Infrastructure.Migrations.Tenant;

public partial class AddStatusMoneyEffects : Migration
{
}
