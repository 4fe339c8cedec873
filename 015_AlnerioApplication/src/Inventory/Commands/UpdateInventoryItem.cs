/*
 * Updates one inventory item for the current tenant and returns it as a DTO, with a
 * FluentValidation validator for the same command. The handler loads the item filtered by tenant.
 * It rejects a barcode that another item of that tenant already uses. It then copies the editable
 * fields and allows a costing-method change only while no branch holds nonzero stock. Finally it
 * saves once and maps the entity back to the DTO.
 */
using FluentValidation;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Commands;

public class UpdateInventoryItemCommandHandler : IRequestHandler<UpdateInventoryItemCommand, InventoryItemDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext      _db;
    private readonly ILogger<UpdateInventoryItemCommandHandler> _logger;

    public UpdateInventoryItemCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<UpdateInventoryItemCommandHandler> logger)
    {
        _tenant = tenant;
        _db     = db;
        _logger = logger;
    }

    public async Task<InventoryItemDto> Handle(UpdateInventoryItemCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Updating inventory item {ItemId} for tenant {TenantId}",
            request.Id, _tenant.TenantId);

        // Filtering by TenantId as well as Id means an item belonging to another tenant yields
        // NotFoundException.
        var item = await _db.InventoryItems
            .FirstOrDefaultAsync(i => i.Id == request.Id && i.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(InventoryItem), request.Id);

        // Check that a new barcode is unique within the tenant (excluding self)
        if (!string.IsNullOrWhiteSpace(request.Barcode))
        {
            // The item's own id is excluded, so re-sending the barcode it already has does not
            // count as a duplicate.
            var duplicate = await _db.InventoryItems
                .AnyAsync(i =>
                    i.TenantId == _tenant.TenantId &&
                    i.Barcode  == request.Barcode &&
                    i.Id       != item.Id, ct);

            if (duplicate)
                throw new DomainException("DUPLICATE_BARCODE",
                    $"An inventory item with barcode '{request.Barcode}' already exists.")
                {
                    Details = new { request.Barcode }
                };
        }

        item.NameAr       = request.NameAr;
        // A blank English name falls back to the Arabic one; for example, NameEn "  " stores the
        // NameAr value.
        item.NameEn       = string.IsNullOrWhiteSpace(request.NameEn) ? request.NameAr : request.NameEn;
        item.Description  = request.Description;
        item.CategoryId   = request.CategoryId;
        item.Barcode      = request.Barcode;

        // A null warranty leaves the stored value unchanged, while 0 clears it to null.
        if (request.WarrantyPeriodMonths is { } wm)
            item.WarrantyPeriodMonths = wm > 0 ? wm : null;

        // DISC-24: CostingMethod change — guard against changing with live BranchStock rows.
        if (request.CostingMethod is { } newMethod && newMethod != item.CostingMethod)
        {
            // Any nonzero CurrentStock in any branch, including negative stock, blocks the change.
            var hasLiveStock = await _db.BranchStocks
                .AnyAsync(bs =>
                    bs.TenantId        == _tenant.TenantId &&
                    bs.InventoryItemId == item.Id &&
                    bs.CurrentStock    != 0, ct);

            if (hasLiveStock)
                throw new DomainException(
                    "COSTING_METHOD_CHANGE_WITH_STOCK",
                    "Cannot change costing method while stock exists. " +
                    "Perform stock reconciliation to zero out all branches first.");

            item.ChangeCostingMethod(newMethod);
        }
        else
        {
            // Exactly one of ChangeCostingMethod or MarkModified runs on each successful update.
            item.MarkModified();
        }

        // A single save persists all assignments above; any exception thrown earlier ends the
        // handler before it saves anything.
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Inventory item {ItemId} updated", item.Id);

        // A null SKU is returned as an empty string.
        return new InventoryItemDto(
            item.Id, item.SKU ?? string.Empty, item.NameAr, item.NameEn, item.Description,
            item.CategoryId, item.TrackingMode, item.ItemType, item.BaseUomId,
            item.Barcode, item.AllowNegativeStock, item.IsActive, item.CostingMethod,
            item.WarrantyPeriodMonths);
    }
}

public class UpdateInventoryItemCommandValidator : AbstractValidator<UpdateInventoryItemCommand>
{
    public UpdateInventoryItemCommandValidator()
    {
        RuleFor(x => x.Id).NotEmpty().WithMessage("Item ID is required.");
        RuleFor(x => x.NameAr).NotEmpty().WithMessage("Arabic item name is required.");
        RuleFor(x => x.NameEn)
            .MaximumLength(200).WithMessage("English item name must be at most 200 characters.")
            .When(x => !string.IsNullOrEmpty(x.NameEn));
        // A null costing method skips this rule and leaves the stored method unchanged; otherwise
        // it must appear in CostingMethods.All.
        RuleFor(x => x.CostingMethod)
            .Must(v => CostingMethods.All.Contains(v))
            .WithMessage("Costing method must be one of: WeightedAverage, FIFO, FEFO.")
            .WithErrorCode("COSTING_METHOD_INVALID")
            .When(x => x.CostingMethod is not null);
        // Zero passes validation here, and the handler then stores it as no warranty.
        RuleFor(x => x.WarrantyPeriodMonths)
            .InclusiveBetween(0, 120)
            .When(x => x.WarrantyPeriodMonths is not null);
    }
}
