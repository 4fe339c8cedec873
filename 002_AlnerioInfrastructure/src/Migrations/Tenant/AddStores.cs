/*
 * Holds constants for the AddStores migration, which the DbContext and Migration attributes
 * register against TenantDbContext under a timestamped identifier that orders it among the tenant
 * migrations.
 */
using System.Diagnostics.CodeAnalysis;
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    [DbContext(typeof(TenantDbContext))]
    [Migration("20261013044532_AddStores")]
    public partial class AddStores : Migration {
        private const string EmptyGuid = "00000000-0000-0000-0000-000000000000";

        /// <summary>
        /// The literal is in Arabic script, so the source file's encoding must keep these
        /// characters intact.
        /// </summary>
        private const string MainStoreName = "المخزن الرئيسي";
    }
}
