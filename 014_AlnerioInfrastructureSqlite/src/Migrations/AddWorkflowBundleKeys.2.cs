using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite.Infrastructure.Internal;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    [DbContext(typeof(Alnerio.Infrastructure.Sqlite.Persistence.SqliteDbContext))]
    [Migration("20261017143046_AddWorkflowBundleKeys")]
    /// <inheritdoc />
    public partial class AddWorkflowBundleKeys : Migration
    {
    }
}
