/*
 * Holds private string constants for the AddStores migration; the attributes tie the migration to
 * SqliteDbContext, and because the class is partial, its other parts can read these constants.
 */
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20261013044621_AddStores")]
    public partial class AddStores : Migration
    {
        private const string EmptyGuid = "00000000-0000-0000-0000-000000000000";
        private const string MainStoreName = "المخزن الرئيسي";
    }
}
