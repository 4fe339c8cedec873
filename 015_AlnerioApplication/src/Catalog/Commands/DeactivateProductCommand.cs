/*
 * Deactivates one product of the current tenant, switches off all of that product's active daily
 * availability configs, then closes any still-open availability day for each of those configs'
 * branches. The product and configs are changed in memory and committed in a single save. Day
 * closing runs only after that save, through the ledger, using the configs already marked
 * inactive. The handler returns a ProductDto built from the updated product.
 */
using Alnerio.Application.Catalog.DailyAvailability;
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog.DailyAvailability;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.Commands;

public record DeactivateProductCommand(Guid ProductId, string? Reason)
    : IRequest<ProductDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Implemented explicitly, so this permission string is only reachable through the
    /// IRequirePermission interface, not as a public member of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:delete";
}

public class DeactivateProductCommandHandler : IRequestHandler<DeactivateProductCommand, ProductDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly DailyAvailabilityLedger _availability;
    private readonly TimeProvider _clock;
    private readonly ILogger<DeactivateProductCommandHandler> _logger;

    public DeactivateProductCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        DailyAvailabilityLedger availability,
        TimeProvider clock,
        ILogger<DeactivateProductCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _availability = availability;
        _clock = clock;
        _logger = logger;
    }

    public async Task<ProductDto> Handle(DeactivateProductCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Deactivating product {ProductId} for tenant {TenantId}", request.ProductId, _tenant.TenantId);

        // Matching on TenantId as well as Id means a product belonging to another tenant raises
        // NotFoundException instead of being changed.
        var product = await _db.Products
            .FirstOrDefaultAsync(p => p.Id == request.ProductId && p.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException("Product", request.ProductId);

        product.Deactivate(request.Reason);
        product.ModifiedAt = DateTime.UtcNow;

        // Product deactivation cascades to deactivating all active daily availability configs
        var configs = await _db.ProductDailyAvailabilities
            .Where(a => a.ProductId == product.Id && a.IsActive)
            .ToListAsync(ct);
        // Each config records the current user and the injected clock's UTC time. The same list is
        // reused below to find the branches whose days need closing.
        foreach (var config in configs)
            config.SetActive(false, _tenant.UserId, _clock.GetUtcNow().UtcDateTime);

        // Product and config changes are committed together here, before any day is closed, so a
        // failed save leaves every day open.
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Product {ProductId} deactivated", product.Id);

        foreach (var config in configs)
        {
            // The day is read AsNoTracking, so _db does not track it. A missing open day for a
            // branch (ClosedAt still null) just skips that branch.
            var day = await _db.DailyAvailabilityDays.AsNoTracking()
                .FirstOrDefaultAsync(d => d.ProductId == product.Id && d.BranchId == config.BranchId
                                  && d.ClosedAt == null, ct);
            if (day is not null)
                await _availability.CloseDayAsync(day, config, "Deactivated", ct: ct);
        }

        // Fields the product does not hold are passed as fixed null or false. IsActive now
        // reflects the deactivation.
        return new ProductDto(
            product.Id, product.NameAr, product.NameEn, product.ProductType, product.Price,
            product.Currency, product.CategoryId, product.Barcode, product.EtaItemCode,
            product.IsActive, product.InventoryItemId, null, false, null, false, product.IsReturnable,
            false, null, null, product.TileColor, null, null, product.SoldBy,
            product.UnitCode, product.QuantityDecimals, product.InventoryUnitFactor,
            product.ScaleCode, product.TimedBlockMinutes, product.TimedMinimumMinutes,
            product.TimedGraceMinutes, false, product.StationEntityTypeId, product.RowVersion);
    }
}
