using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Queries;

/// <summary>Tenant-wide (when StoreId is null) or per-store stock-level export. Operational <c>store</c> is the bridging concept here: StoreId is the per-store filter; BranchId is inferable from the store row but included for convenience.</summary>
public record ExportStockLevelsQuery(Guid? BranchId = null, Guid? StoreId = null) : IRequest<ExportStockLevelsDto>, IRequireFeature, IRequirePermission
{
    /// <summary>
    /// Requests are refused unless the tenant has the "Inventory" feature and the user holds
    /// "reports:export"; both strings must match the configured names exactly.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Inventory";
    string IRequirePermission.RequiredPermission => "reports:export";
}

/// <summary>
/// Carries the CSV as raw bytes plus the file name to offer for download.
/// </summary>
public record ExportStockLevelsDto(byte[] CsvBytes, string FileName);
