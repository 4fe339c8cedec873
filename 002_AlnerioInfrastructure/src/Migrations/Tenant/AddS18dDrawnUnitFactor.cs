namespace Alnerio.Infrastructure.Migrations.Tenant
{
    using Microsoft.EntityFrameworkCore.Migrations;

    /// <inheritdoc />
    public partial class AddS18dDrawnUnitFactor : Migration
    {
    }
}
