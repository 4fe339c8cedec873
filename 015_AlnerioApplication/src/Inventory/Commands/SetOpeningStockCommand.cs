using Alnerio.Mediation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Application.Inventory.Commands;


/// <summary>
/// Row shape for opening stock import.
/// </summary>
public record OpeningStockRowDto(
    string Product,
    decimal? Quantity,
    decimal? Cost);

/// <summary>
/// Imports the user's declared opening-stock balance, optionally
/// for a given store.
/// </summary>
public record SetOpeningStockCommand(
    List<OpeningStockRowDto> Rows,
    Guid? StoreId = null) :
    IRequest<ImportResultDto>,
    IRequirePermission,
    IRequireFeature,
    IAuditableCommand
{
    /// <summary>
    /// Opening stock needs the receive permission and the Inventory feature.
    /// </summary>
    string IRequirePermission.RequiredPermission => "inventory:receive";
    string IRequireFeature.RequiredFeature => "Inventory";
}
