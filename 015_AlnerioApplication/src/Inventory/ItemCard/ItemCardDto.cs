using Alnerio.Application.Common.Models;

namespace Alnerio.Application.Inventory.ItemCard;

/// <summary>
/// The assembled Item Card — header, per-location split, ledger integrity check and
/// the paginated ledger. One value flows into every projection (on-screen, PDF,
/// Excel, share), so totals cannot disagree with the lines. Dates are in the
/// BRANCH timezone, not culture time. Cost is redacted by
/// <see cref="ItemCardCostRedaction"/> when the caller lacks CanViewCost.
/// </summary>
public sealed record ItemCardDto(
    ItemCardItemDto Item,
    Guid? BranchId,
    string? BranchName,
    DateOnly From,
    DateOnly To,
    string TimeZone,
    string? ShopName,
    string? ShopNameAr,
    decimal Opening,
    decimal TotalIn,
    decimal TotalOut,
    decimal Closing,
    decimal CurrentOnHand,
    decimal? CurrentAverageCost,
    ItemCardLedgerCheckDto LedgerCheck,
    PagedResult<ItemCardLineDto> Lines,
    // The single location this card was filtered to, null when it covered the whole
    // branch.
    Guid? StoreId = null,
    string? StoreName = null);
