namespace Alnerio.Infrastructure.Migrations.Tenant;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Alnerio.Infrastructure.Persistence;

/// <inheritdoc />
public partial class AddRuleDepartments : Migration
{
}
