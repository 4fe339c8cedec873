using Alnerio.Application.Common.Behaviors;
using Alnerio.Mediation;

namespace Alnerio.Application.Export;

/// <summary>
/// Requests a CSV export of payments, optionally bounded by From and To.
/// </summary>
public sealed record ExportPaymentsQuery(DateOnly? From = null, DateOnly? To = null)
    : IRequest<CsvFileDto>, IRequirePermission
{
    /// <summary>
    /// Callers without report-export permission are refused before this export runs.
    /// </summary>
    string IRequirePermission.RequiredPermission => "reports:export";
}
