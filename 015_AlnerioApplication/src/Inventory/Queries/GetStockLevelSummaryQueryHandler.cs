/*
 * Summarises stock for the current tenant in the requested branch and store. Stock rows are
 * projected to Row and loaded once, along with the lots on shelf in the same scope. Each row then
 * adds its quantity times a unit cost, which RowUnitCost picks from the lots or from CostPrice, to
 * the total value, and its status to the Low or Out tally.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Application.Inventory.Services;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Queries;

public class GetStockLevelSummaryQueryHandler :
    IRequestHandler<GetStockLevelSummaryQuery, StockLevelSummaryDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public GetStockLevelSummaryQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<StockLevelSummaryDto> Handle(GetStockLevelSummaryQuery request, CancellationToken ct)
    {
        var q = StockRows.Base(_db, _tenant.TenantId, request.BranchId, request.StoreId, includeNonStocking: false);

        var rows = await q.Select(x => new Row(
                x.Item.Id, x.Stock.StoreId, x.Item.CostingMethod,
                x.Stock.CurrentStock, x.Stock.ReorderPoint, x.Stock.CostPrice))
            .ToListAsync(ct);

        // Lot-costed items are valued from the lots actually on shelf;
        // everything else keeps the cost-price rollup.
        var lots = await LotCostedStockValue.LotsOnShelfInScopeAsync(_db, request.BranchId, request.StoreId, ct);

        // Running total: for example, 4 units at a unit cost of 2.50 add 10.
        decimal value = 0;
        var low = 0;
        var outOf = 0;
        foreach (var r in rows)
        {
            var isLot = LotCostedStockValue.IsLotCosted(r.CostingMethod);
            value += r.CurrentStock * LotCostedStockValue.RowUnitCost(isLot, lots, r.ItemId, r.StoreId, r.CurrentStock, r.CostPrice);

            var status = StockStatus.Of(r.CurrentStock, r.ReorderPoint);
            // Out is tested first, and else-if keeps each row in at most one tally.
            if (status == "Out") outOf++;
            else if (status == "Low") low++;
        }

        // The last value is every row in scope, counted whatever its status.
        return new StockLevelSummaryDto(value, low, outOf, rows.Count);
    }

    private sealed record Row(Guid ItemId, Guid StoreId, string CostingMethod, decimal CurrentStock, decimal ReorderPoint, decimal CostPrice);
}
