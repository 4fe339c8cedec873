using FluentValidation;
using Alnerio.Application.Automation.Events;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.DailyAvailability;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.DailyAvailability;

/// <summary>
/// Turns a product's daily availability on, off, or reconfigures it.
///
/// What a turn costs depends on where it lands. Reconfiguring changes what the
/// next day opens with and touches today only when asked to. Turning it on opens
/// today's day, readily, or by reopening today's day when the reconfiguration
/// only just closed it. Turning it off closes the open day. The day a product
/// closed some other way is left alone in every case.
///
/// Every change, apply-to-today included, is applied as the quantity moving by
/// the change and as nothing else, which is how a sale or a receipt settling
/// while it runs survives it.
///
/// Pricing and the dashboard hear about it only when the command opened a new
/// day. A turn-on without a day to open does not: nothing was on sale before it
/// and nothing is afterwards.
/// </summary>
public sealed record SetDailyAvailabilityCommand(
    Guid ProductId,
    Guid BranchId,
    string Policy,
    decimal ResetQuantity,
    string OverSell,
    bool IsActive,
    decimal? OpeningQuantity = null,
    bool ApplyToToday = false,
    uint? ExpectedRowVersion = null) : IRequest<List<ProductDailyAvailabilityDto>>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "catalog:edit";
    string IRequireFeature.RequiredFeature => "DailyAvailability";
}

public sealed class SetDailyAvailabilityCommandValidator : AbstractValidator<SetDailyAvailabilityCommand>
{
    public SetDailyAvailabilityCommandValidator()
    {
        RuleFor(x => x.ProductId).NotEmpty();
        RuleFor(x => x.BranchId).NotEmpty();
        RuleFor(x => x.ResetQuantity).GreaterThanOrEqualTo(0);
        // A count cannot go below zero. The unit's decimals are checked in the
        // handler, which is the only place they are known.
        RuleFor(x => x.OpeningQuantity).GreaterThanOrEqualTo(0).When(x => x.OpeningQuantity.HasValue);
    }
}

public sealed class SetDailyAvailabilityCommandHandler : IRequestHandler<SetDailyAvailabilityCommand, List<ProductDailyAvailabilityDto>>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly TimeProvider _clock;
    private readonly DailyAvailabilityLedger _ledger;
    private readonly DailyQuantityAdjuster _adjuster;
    private readonly ILogger<SetDailyAvailabilityCommandHandler> _logger;

    public SetDailyAvailabilityCommandHandler(
        ITenantDbContext db,
        ICurrentTenantService tenant,
        TimeProvider clock,
        DailyAvailabilityLedger ledger,
        DailyQuantityAdjuster adjuster,
        ILogger<SetDailyAvailabilityCommandHandler> logger)
    {
        _db = db;
        _tenant = tenant;
        _clock = clock;
        _ledger = ledger;
        _adjuster = adjuster;
        _logger = logger;
    }

    public async Task<List<ProductDailyAvailabilityDto>> Handle(SetDailyAvailabilityCommand request, CancellationToken ct)
    {
        var product = await _db.Products.FirstOrDefaultAsync(p => p.Id == request.ProductId, ct)
                      ?? throw new NotFoundException("Product", request.ProductId);

        // The version check is skipped when no expected version is sent; a stale version is
        // refused before anything is written.
        if (request.ExpectedRowVersion is { } expectedRowVersion && expectedRowVersion != product.RowVersion)
            throw new ConflictException("PRODUCT_CHANGED", "This product was changed elsewhere. Reload it and save again.");

        var branch = await _db.Branches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == request.BranchId, ct)
                     ?? throw new NotFoundException("Branch", request.BranchId);

        if (request.IsActive)
        {
            if (!branch.IsActive)
                throw new DomainException("BRANCH_INACTIVE", "This branch is deactivated.") { Details = new { branch.Name } };
            if (product.IsTimed)
                throw ProductDailyAvailability.Invalid("timed");

            if (product.InventoryItemId is { } itemId)
            {
                // A serial unit cannot sell a second time in a day.
                if (await _db.InventoryItems.AsNoTracking().Where(i => i.Id == itemId).Select(i => i.TrackingMode).FirstOrDefaultAsync(ct) == "Serial")
                    throw ProductDailyAvailability.Invalid("serial");

                await ProductSaleSettings.EnsureItemNotSharedAsync(_db, product.Id, itemId, [request.BranchId], ct);
            }
        }

        // One timestamp is used for every write in this call, keeping the configuration, product
        // and opened day consistent.
        var now = _clock.GetUtcNow().UtcDateTime;
        var config = await _db.ProductDailyAvailabilities.FirstOrDefaultAsync(
            a => a.ProductId == request.ProductId && a.BranchId == request.BranchId, ct);
        var wasActive = config?.IsActive ?? false;
        // Captured before the configuration changes, so the apply-to-today
        // adjustment applies exactly the difference and nothing more.
        var previousReset = config?.ResetQuantity ?? 0;

        if (config is null)
        {
            config = ProductDailyAvailability.Create(_tenant.TenantId, product.Id, request.BranchId,
                request.Policy, request.ResetQuantity, request.OverSell, product.UnitCode, product.QuantityDecimals,
                _tenant.UserId, now);
            // Create leaves activity to SetActive so that a new row and an existing one are
            // switched on or off the same way.
            config.SetActive(request.IsActive, _tenant.UserId, now);
            _db.ProductDailyAvailabilities.Add(config);
        }
        else
        {
            config.Update(request.Policy, request.ResetQuantity, request.OverSell, product.UnitCode, product.QuantityDecimals, _tenant.UserId, now);
            config.SetActive(request.IsActive, _tenant.UserId, now);
        }

        // An opening count must suit the product's unit.
        if (request.OpeningQuantity is { } capacity)
            ProductDailyAvailability.ValidateQuantity(capacity, product.UnitCode, product.QuantityDecimals);

        // Force the product card's whole-column concurrency token to advance
        // even when the daily-availability changes haven't touched any
        // product-level column.
        product.Touch(now);

        await _db.SaveChangesAsync(ct);

        // Clearing after the save drops every tracked entity, so later reads see rows written by
        // the ledger and adjuster rather than stale copies.
        _db.ChangeTracker.Clear();
        var open = await _db.DailyAvailabilityDays.AsNoTracking()
            .FirstOrDefaultAsync(d => d.ProductId == product.Id && d.BranchId == request.BranchId && d.ClosedAt == null, ct);

        // Only a turn-on that actually opens a day is published. Without one,
        // last night's close is still what is on sale, and pricing would credit
        // a quantity it cannot decrement, to be subtracted the following night.
        var opened = request.IsActive && !wasActive && open is null && await _ledger.FeatureOnAsync(ct);

        // Either the newly opened day is published, or, on reopening, the ledger's own reopen path
        // runs; only the first branch here publishes OpenedPending.
        if (opened)
        {
            var today = await _ledger.TodayAsync(ct);
            var reopenable = await TodaysClosedDayAsync(product.Id, request.BranchId, today, ct);

            // A close of any other kind, or one written under a different unit, is left alone, and
            // the turn-on then opens nothing.
            if (reopenable is { CloseKind: "Deactivated" } && reopenable.UnitCode == product.UnitCode)
            {
                // Reconfigured a moment ago, so the close that was just written
                // is put right instead of a row that is already open.
                await ReopenAsync(reopenable, config, request.OpeningQuantity, ct);
            }
            else if (reopenable is null)
            {
                // Without an opening count, the policy decides today's opening from the reset
                // quantity with nothing carried over.
                var opening = request.OpeningQuantity
                              ?? DailyAvailabilityMath.OpeningFor(config.Policy, config.ResetQuantity, 0m);
                var day = DailyAvailabilityDay.Open(_tenant.TenantId, config, today, product.UnitCode, opening, now,
                    await _ledger.SellingStoreAsync(request.BranchId, ct));
                _db.DailyAvailabilityDays.Add(day);

                try
                {
                    await _db.SaveChangesAsync(ct);
                    // Publishing follows the save, so pricing and the dashboard never hear of a
                    // day that failed to persist.
                    await _ledger.PublishAsync(OpenedPending(config, day), ct);
                }
                catch (DbUpdateException dupe)
                {
                    _logger.LogInformation(dupe, "Daily availability day of product {ProductId} was opened concurrently", product.Id);
                    _db.ChangeTracker.Clear();
                }
            }
        }
        else if (request.IsActive && wasActive && request.ApplyToToday && open is not null && config.ResetQuantity != previousReset
                 && await _ledger.FeatureOnAsync(ct))
        {
            var today = await _ledger.TodayAsync(ct);
            if (open.BusinessDate < today)
            {
                // Yesterday's day has not been closed, or this edit is being made
                // while its close is still running. Rolling it here would write
                // today's capacity onto last night's row and stop the change from
                // reaching anything later, so the rollover runs first and the day
                // opens at the new capacity instead.
                await _ledger.EnsureCurrentAsync(request.BranchId, [product.Id], ct);
                _db.ChangeTracker.Clear();
                // The configurations are read with a fresh "today", since the rollover may have
                // moved the ledger's day.
                return await DailyAvailabilityQueries.ConfigurationsAsync(_db, product.Id, ct, await _ledger.TodayAsync(ct));
            }

            // The reset moves by the difference alone, and the remaining with it,
            // positive or negative.
            await _adjuster.ApplyResetChangeAsync(product.Id, request.BranchId, open.Id, config.ResetQuantity - previousReset, ct);
        }
        else if (!request.IsActive && wasActive && open is not null)
        {
            // Between the check above and here the day may have been closed
            // elsewhere; the declared expected value makes that close a no-op
            // rather than an overwrite.
            for (var attempt = 1; attempt <= 5 && open is not null; attempt++)
            {
                if (await _ledger.CloseDayAsync(open, config, "Deactivated", null, ct))
                    break;

                _db.ChangeTracker.Clear();
                open = await _db.DailyAvailabilityDays.AsNoTracking()
                    .FirstOrDefaultAsync(d => d.ProductId == product.Id && d.BranchId == request.BranchId && d.ClosedAt == null, ct);
            }
        }

        // Every path that does not return early ends here and returns the stored configurations as
        // they now stand.
        return await DailyAvailabilityQueries.ConfigurationsAsync(_db, product.Id, ct, await _ledger.TodayAsync(ct));
    }

    /// <summary>Today's day, when the rollover has already closed it.</summary>
    /// <remarks>
    /// Despite the name this is the newest closed day of the product at the
    /// branch, dated today or later, by when it opened.
    /// </remarks>
    private Task<DailyAvailabilityDay?> TodaysClosedDayAsync(Guid productId, Guid branchId, DateOnly today, CancellationToken ct)
        => _db.DailyAvailabilityDays.AsNoTracking()
            .Where(d => d.ProductId == productId && d.BranchId == branchId && d.ClosedAt != null && d.BusinessDate >= today)
            .OrderByDescending(d => d.OpenedAt)
            .FirstOrDefaultAsync(ct);

    private async Task ReopenAsync(DailyAvailabilityDay day, ProductDailyAvailability config, decimal? recountTo, CancellationToken ct)
    {
        var current = day;
        // Up to five tries; a null reread means the day vanished and the loop ends without
        // reopening.
        for (var attempt = 1; attempt <= 5 && current is not null; attempt++)
        {
            if (await _ledger.ReopenDayAsync(current, config, recountTo, ct))
                return;

            _db.ChangeTracker.Clear();
            // The reread is by the day's id alone, so a retry works on the same day with its
            // freshest state.
            current = await _db.DailyAvailabilityDays.AsNoTracking().FirstOrDefaultAsync(d => d.Id == day.Id, ct);
        }
    }

    private AvailabilityPending OpenedPending(ProductDailyAvailability config, DailyAvailabilityDay day)
    {
        // Touch marks this branch and product for refresh alongside the DayOpened event.
        var pending = new AvailabilityPending();
        pending.Touch(day.BranchId, day.ProductId);
        pending.Events.Add(new ProductAvailabilityChangedEvent(_tenant.TenantId, day.BranchId, _tenant.UserId, _tenant.TerminalId,
            day.ProductId, "DayOpened", day.Remaining, day.BusinessDate, config.Policy));
        return pending;
    }
}
