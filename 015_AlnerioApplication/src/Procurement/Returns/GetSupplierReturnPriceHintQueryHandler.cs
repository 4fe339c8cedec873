using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Domain.Procurement.Services;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Procurement.Returns;

/// <summary>
/// Resolves the supplier-return unit-cost default for an item: the last-purchase landing-cost rate
/// per base unit (preferred), else the branch cost, else zero (per-base unit-cost model). The raw
/// values are exposed via CostSources so the client recomputes live when qty/UoM change.
/// </summary>
public sealed class GetSupplierReturnPriceHintQueryHandler : IRequestHandler<GetSupplierReturnPriceHintQuery, SupplierReturnPriceHintDto>
{
    /// <summary>
    /// These strings are sent to the client as the cost source, so renaming them changes what the
    /// client receives.
    /// </summary>
    public const string LastPurchase = "LastPurchase";
    public const string BranchCost = "BranchCost";
    public const string None = "None";

    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public GetSupplierReturnPriceHintQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<SupplierReturnPriceHintDto> Handle(GetSupplierReturnPriceHintQuery request, CancellationToken ct)
    {
        // Base UoM — needed to express the per-base-unit landing cost and the branch cost.
        var baseUomId = await _db.InventoryItems.AsNoTracking()
            .Where(i => i.Id == request.InventoryItemId && i.TenantId == _tenant.TenantId)
            .Select(i => (Guid?)i.BaseUomId)
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException(nameof(InventoryItem), request.InventoryItemId);

        // Last posted purchase-invoice line for this supplier+item. Scope the subqueries first to
        // avoid projecting the entity (which would force a client join); the header Join needs both
        // sources DB-backed.
        var invoiceLines = _db.PurchaseInvoiceLines.AsNoTracking()
            .Where(l => l.TenantId == _tenant.TenantId && l.InventoryItemId == request.InventoryItemId);
        var invoices = _db.PurchaseInvoices.AsNoTracking()
            .Where(p => p.TenantId == _tenant.TenantId && p.SupplierId == request.SupplierId);
        // Newest invoice wins; Number then LineNumber break ties when several lines share a
        // CreatedAt, keeping the pick deterministic.
        var last = await invoiceLines.Join(invoices, l => l.PurchaseInvoiceId, p => p.Id,
                (l, p) => new
                {
                    l.LineNet, l.Quantity, l.BonusQuantity, l.UomId, l.ReceivedBaseQuantity,
                    l.LineNumber, p.Number, p.CreatedAt
                })
            .OrderByDescending(x => x.CreatedAt).ThenByDescending(x => x.Number).ThenByDescending(x => x.LineNumber)
            .FirstOrDefaultAsync(ct);

        // Without any invoice line from this supplier for the item, fall back to branch cost.
        if (last is not null)
        {
            var uoms = await _db.UnitsOfMeasurement.AsNoTracking()
                .Where(u => u.Id == last.UomId || u.Id == baseUomId)
                .ToDictionaryAsync(u => u.Id, u => u.ConversionFactor, ct);
            // A missing UoM row is treated as factor 1, so the line's quantities count as base
            // units instead of failing.
            var factor = uoms.GetValueOrDefault(last.UomId, 1m);
            var baseFactor = uoms.GetValueOrDefault(baseUomId, 1m);
            // Received base quantity is delegated so the hint divides by the same base quantity
            // the return math uses elsewhere.
            var received = SupplierReturnMath.ReceivedBase(last.ReceivedBaseQuantity, last.Quantity, last.BonusQuantity, factor, baseFactor);
            // A zero received quantity yields a zero hint rather than falling back to branch cost,
            // so the source still reads LastPurchase. Example: LineNet 120 over 48 base units
            // gives 2.5000.
            var perBase = received > 0m ? Math.Round(last.LineNet / received, 4, MidpointRounding.AwayFromZero) : 0m;
            return new SupplierReturnPriceHintDto(request.InventoryItemId, perBase, LastPurchase, last.Number);
        }

        // Branch cost fallback (raw per-base CostPrice — no effective-margin levels).
        var storeId = request.StoreId
            ?? await StoreDirectory.SellingStoreIdAsync(_db, _tenant.TenantId, request.BranchId, ct);
        // Both BranchId and StoreId must match, so stock held in another store of the branch is
        // not considered.
        var cost = await _db.BranchStocks.AsNoTracking()
            .Where(s => s.TenantId == _tenant.TenantId && s.BranchId == request.BranchId && s.StoreId == storeId && s.InventoryItemId == request.InventoryItemId)
            .Select(s => s.CostPrice)
            .FirstOrDefaultAsync(ct);

        // Only a positive branch cost is reported; a missing stock row or zero cost both produce
        // None with a zero hint.
        return cost is { } c && c > 0m
            ? new SupplierReturnPriceHintDto(request.InventoryItemId, c, BranchCost, null)
            : new SupplierReturnPriceHintDto(request.InventoryItemId, 0m, None, null);
    }
}
