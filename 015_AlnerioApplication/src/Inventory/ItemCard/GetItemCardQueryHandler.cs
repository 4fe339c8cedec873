/*
 * Answers an item-card query by loading the business calendar, then reading the item's movements
 * through ItemCardReader for the current tenant and snapshot, and passing the result through cost
 * redaction.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.ItemCard;

public sealed class GetItemCardQueryHandler : IRequestHandler<GetItemCardQuery, ItemCardDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IReadSnapshot _snapshot;
    private readonly IBusinessCalendarProvider _calendar;

    public GetItemCardQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IReadSnapshot snapshot,
        IBusinessCalendarProvider calendar)
    {
        _tenant = tenant;
        _db = db;
        _snapshot = snapshot;
        _calendar = calendar;
    }

    public async Task<ItemCardDto> Handle(GetItemCardQuery request, CancellationToken ct)
    {
        var calendar = await _calendar.GetAsync(ct);
        // With All set, the read takes page 1 with up to 5000 rows; otherwise it takes 100-row
        // pages, so a request with Page=3 and All set still reads page 1.
        var dto = await ItemCardReader.ReadAsync(
            _db, _snapshot, _tenant.TenantId, calendar,
            request.ItemId, request.BranchId, request.StoreId,
            request.From, request.To,
            request.All ? 1 : request.Page,
            request.All ? 5000 : 100,
            ct);
        // The redaction flag is whether the tenant holds reports:view.
        return ItemCardCostRedaction.For(dto, _tenant.HasPermission("reports:view"));
    }
}
