using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Alnerio.Infrastructure.Persistence;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant;

public partial class ExtendStockMovementReferenceTypes : Migration { }
