using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant;

/// <inheritdoc />
public partial class AddWeakHardwareIndexes : Migration
{
}
