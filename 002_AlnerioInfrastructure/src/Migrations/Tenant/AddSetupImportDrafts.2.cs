using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    public partial class AddSetupImportDrafts : Migration
    {
    }
}
