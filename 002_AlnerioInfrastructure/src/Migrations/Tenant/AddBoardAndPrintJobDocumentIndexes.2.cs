using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <summary>
    /// Document indexes on Board and PrintJob.
    /// </summary>
    public partial class AddBoardAndPrintJobDocumentIndexes : Migration
    {
    }
}
