using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    [DbContext(typeof(Persistence.SqliteDbContext))]
    [Migration("20260910142316_AddEntityScreenItemSortOrder")]
    public partial class AddEntityScreenItemSortOrder : Migration
    {
    }
}
