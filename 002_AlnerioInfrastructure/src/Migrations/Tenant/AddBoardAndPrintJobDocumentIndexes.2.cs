using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <summary>
    /// Document indexes on Board and PrintJob.
    /// </summary>
    [DbContext(typeof(Alnerio.Infrastructure.Persistence.TenantDbContext))]
    [Migration("20261019063523_AddBoardAndPrintJobDocumentIndexes")]
    public partial class AddBoardAndPrintJobDocumentIndexes : Migration
    {
    }
}
