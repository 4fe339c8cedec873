#pragma warning disable CA1861
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant;

public partial class AddTerminalForceFullscreen : Migration;
