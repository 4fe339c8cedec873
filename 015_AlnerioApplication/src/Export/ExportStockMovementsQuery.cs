using Alnerio.Application.Common.Behaviors;
using Alnerio.Mediation;

namespace Alnerio.Application.Export;

/// <summary>Exports stock movements as CSV for the tenant.
/// Permission: reports:export.</summary>
public sealed record ExportStockMovementsQuery(
    DateOnly? From = null, DateOnly? To = null, Guid? StoreId = null) : IRequest<CsvFileDto>, IRequirePermission
{
    /// <summary>
    /// Implemented explicitly, so the permission is read only through IRequirePermission, not on
    /// the record itself.
    /// </summary>
    string IRequirePermission.RequiredPermission => "reports:export";
}
