using Alnerio.Infrastructure.Sqlite.Persistence.Catalogs;
using Alnerio.Infrastructure.Sqlite.Persistence.Fiscals;
using Alnerio.Infrastructure.Sqlite.Persistence.Localization;
using Alnerio.Infrastructure.Sqlite.Persistence.LoyaltyClub;
using Alnerio.Infrastructure.Sqlite.Persistence.Onlines;
using Alnerio.Infrastructure.Sqlite.Persistence.Operations;
using Alnerio.Infrastructure.Sqlite.Persistence.Security;
using Alnerio.Infrastructure.Sqlite.Persistence.Settings;
using Alnerio.Infrastructure.Sqlite.Persistence.Views;
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    public partial class AddShiftZReportSnapshotAndTicketVoidedAt : Migration
    {
    }
}
