using System;
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.Json;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    public partial class AddTicketNumerators : Migration
    {
        #region Fields
        
        private static readonly Guid DefaultNumeratorId
            = new Guid("0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0");
        
        #endregion
    }
}
