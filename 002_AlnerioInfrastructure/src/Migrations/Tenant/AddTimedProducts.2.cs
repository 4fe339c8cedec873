#nullable disable
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Alnerio.Infrastructure.Migrations.Tenant;

/// <inheritdoc />
public partial class AddTimedProducts : Migration
{
}
