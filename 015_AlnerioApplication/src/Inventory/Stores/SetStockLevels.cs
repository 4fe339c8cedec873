using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Inventory;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Stores;

/// <summary>
/// The reorder-policy editor. Sets a store stock row's min/max/reorder-point — the
/// fields read by replenishment planning and reorder notifications. A min/max pair that
/// contradicts itself (min above a non-zero max) is refused by the validator.
/// </summary>
public sealed record SetStockLevelsCommand(
    Guid StoreId,
    Guid InventoryItemId,
    decimal MinStockLevel,
    decimal MaxStockLevel,
    decimal ReorderPoint) : IRequest, IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>
    /// Only callers holding this permission may run the command.
    /// </summary>
    string IRequirePermission.RequiredPermission => "inventory:manage";

    string IRequireFeature.RequiredFeature => "Inventory";
}

/// <summary>
/// Each level must be zero or more; ReorderPoint is not checked against min or max.
/// </summary>
public sealed class SetStockLevelsCommandValidator : AbstractValidator<SetStockLevelsCommand>
{
    public SetStockLevelsCommandValidator()
    {
        RuleFor(x => x.StoreId).NotEmpty();
        RuleFor(x => x.InventoryItemId).NotEmpty();
        RuleFor(x => x.MinStockLevel).GreaterThanOrEqualTo(0);
        RuleFor(x => x.MaxStockLevel).GreaterThanOrEqualTo(0);
        RuleFor(x => x.ReorderPoint).GreaterThanOrEqualTo(0);
        // A max of 0 is let through with any min, so min 5 with max 0 passes, while min 5 with max
        // 3 is refused. The error is reported under MinStockLevel.
        RuleFor(x => x)
            .Must(x => x.MaxStockLevel == 0 || x.MinStockLevel <= x.MaxStockLevel)
            .WithName(nameof(SetStockLevelsCommand.MinStockLevel))
            .WithMessage("The minimum cannot be above the maximum.")
            .WithErrorCode("STOCK_LEVELS_MIN_ABOVE_MAX");
    }
}
