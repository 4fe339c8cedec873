using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    public partial class AddS18cDepartmentUnsentQuestion : Migration
    {
    }
}
