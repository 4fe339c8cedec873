using Alnerio.Application.Common.Behaviors;
using Alnerio.Mediation;

namespace Alnerio.Application.Export;

/// <summary>Exports the access/audit log as a CSV file, optionally limited to a date range.</summary>
public sealed record ExportAuditLogQuery(DateOnly? From = null, DateOnly? To = null)
    : IRequest<CsvFileDto>, IRequirePermission
{
    /// <summary>
    /// Declared explicitly, so the permission is visible only through IRequirePermission, not on
    /// the query itself.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";
}
