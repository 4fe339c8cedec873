using Alnerio.Domain.Audit;
using Alnerio.Domain.Common;
using Alnerio.Domain.Documents;
using Alnerio.Domain.Entities;
using Alnerio.Domain.Relations;
using Alnerio.Domain.Roles;
using Alnerio.Domain.ValueObjects;
using Alnerio.Domain.Webhooks;
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    public partial class AddAppliedBackfills : Migration
    {
    }
}
