using FluentValidation;
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Common.Idempotency;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.Catalog.Aggregates;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Domain.Catalog.Enums;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Entities;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Commands;

// ── Command ────────────────────────────────────────────────────────────────────

/// <summary>
/// Apply a discount to a ticket (whole ticket or specific order line).
/// </summary>
// Declared in ApplyDiscountCommand.cs (permission, audit and till-write markers); validated by
// ApplyDiscountCommandValidator.
public partial record ApplyDiscountCommand;

// ── Handler ────────────────────────────────────────────────────────────────────

public class ApplyDiscountCommandHandler : IRequestHandler<ApplyDiscountCommand, TicketDto>
{
    private readonly ICurrentTenantService _tenantService;
    private readonly ITenantDbContext _db;
    // Re-derives tax on the new totals after the discount.
    private readonly AutoTaxService _autoTaxService;
    // Automation follow-up, run after the transaction commits.
    private readonly TicketStatusFollow _follow;
    // Ticket writes get their retry dedupe.
    private readonly TillWriteKeys _tillWriteKeys;
    private readonly Microsoft.Extensions.Logging.ILogger<ApplyDiscountCommandHandler> _logger;

    public ApplyDiscountCommandHandler(ICurrentTenantService tenantService, ITenantDbContext db, AutoTaxService autoTaxService, TicketStatusFollow follow, TillWriteKeys tillWriteKeys, Microsoft.Extensions.Logging.ILogger<ApplyDiscountCommandHandler> logger)
    {
        _tenantService = tenantService;
        _db = db;
        _autoTaxService = autoTaxService;
        _follow = follow;
        _tillWriteKeys = tillWriteKeys;
        _logger = logger;
    }

    public async Task<TicketDto> Handle(ApplyDiscountCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Applying discount to ticket {TicketId}", request.TicketId);

        // The ticket is read without tracking. The later writes go through TicketOperations and
        // fresh queries, not through this instance.
        var ticket = await _db.Tickets
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == request.TicketId, ct)
            ?? throw new Alnerio.Application.Common.Exceptions.NotFoundException("Ticket", request.TicketId);

        TicketOperations.EnsureModifiable(ticket);

        // Either the caller supplies a CalculationTypeId (preset), a manual
        // percentage, or a fixed amount.
        decimal? percentage = null;

        string nameAr;
        string nameEn;
        decimal discountAmount;
        // The CalculationType actually applied; Guid.Empty on a custom discount.
        Guid appliedCalcTypeId;

        // The request fields are checked in order: CalculationTypeId, then Percentage, then
        // FixedAmount. The first one that is set wins and the rest are ignored.
        if (request.CalculationTypeId is not null)
        {
            var calcType = await _db.CalculationTypes
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == request.CalculationTypeId
                                          && c.TenantId == _tenantService.TenantId, ct)
                ?? throw new Domain.Common.DomainException(
                    "CALC_TYPE_NOT_FOUND",
                    $"Calculation type {request.CalculationTypeId} not found.");

            // Tax types are system-managed: refuse rather than apply one as a discount.
            if (calcType.IsTax)
                throw new Domain.Common.DomainException(
                    "CANNOT_MANUALLY_APPLY_TAX",
                    "Tax calculation types are automatically applied and cannot be manually added as discounts.");

            // A deactivated preset must not keep being applied.
            if (!calcType.IsActive)
                throw new Domain.Common.DomainException(
                    "CALC_TYPE_INACTIVE",
                    $"Calculation type {calcType.NameEn} is inactive and can no longer be applied.");

            // A surcharge is an ADDITION to the ticket, not a discount off it,
            // so it gets its own path and its own guards.
            if (calcType.IsSurcharge)
            {
                // A surcharge returns straight away through its own transaction, so none of the
                // discount rounding or guards below apply to it.
                return await ApplySurchargeAsync(ticket, calcType, request, ct);
            }

            nameAr = calcType.NameAr;
            nameEn = calcType.NameEn;

            // Line discount base = the line's TotalPrice; whole-ticket base = ticket.Subtotal.
            decimal baseForDiscount;
            if (request.OrderLineId is not null)
            {
                var line = await _db.OrderLines
                    .AsNoTracking()
                    .FirstOrDefaultAsync(o => o.Id == request.OrderLineId && o.TicketId == request.TicketId, ct)
                    ?? throw new Domain.Common.DomainException("ORDER_NOT_FOUND", $"Order line {request.OrderLineId} not found on this ticket.");
                baseForDiscount = line.TotalPrice;
            }
            else
            {
                baseForDiscount = ticket.Subtotal;
            }

            // A preset with Method FixedAmount takes Rate as a flat value, whatever the base is. Any
            // method other than FixedAmount is treated as a percentage of the base. Example: Rate 15 on
            // a base of 200 gives 30.
            discountAmount = calcType.Method switch
            {
                CalculationMethod.Percentage => baseForDiscount * (calcType.Rate / 100m),
                CalculationMethod.FixedAmount => calcType.Rate,
                _ => baseForDiscount * (calcType.Rate / 100m),
            };
            appliedCalcTypeId = calcType.Id;
        }
        else if (request.Percentage is not null)
        {
            // Manual percentage discount.
            if (request.Percentage is <= 0 or > 100)
                throw new Domain.Common.DomainException(
                    "INVALID_PERCENTAGE",
                    "Discount percentage must be between 0 and 100.");

            // The custom name is the same for percentage and fixed discounts. Only the percentage
            // path stores the rate on the row.
            nameAr = "خصم مخصص";
            nameEn = "Custom Discount";

            decimal baseForDiscount2;
            if (request.OrderLineId is not null)
            {
                // Line discount: compute from the line's TotalPrice.
                var line = await _db.OrderLines
                    .AsNoTracking()
                    .FirstOrDefaultAsync(o => o.Id == request.OrderLineId && o.TicketId == request.TicketId, ct)
                    ?? throw new Domain.Common.DomainException("ORDER_NOT_FOUND", $"Order line {request.OrderLineId} not found on this ticket.");
                baseForDiscount2 = line.TotalPrice;
            }
            else
            {
                baseForDiscount2 = ticket.Subtotal;
            }
            discountAmount = baseForDiscount2 * (request.Percentage.Value / 100m);
            percentage = request.Percentage.Value;
            // Guid.Empty marks the row as not tied to any preset, so the surcharge duplicate
            // check, which matches on CalculationTypeId, never matches it.
            appliedCalcTypeId = Guid.Empty;
        }
        else if (request.FixedAmount is not null)
        {
            // Fixed-amount discount: a flat deduction. Amount ≤ 0 would add
            // money instead of removing it — reject.
            if (request.FixedAmount is <= 0)
                throw new Domain.Common.DomainException(
                    "INVALID_AMOUNT",
                    "Discount amount must be greater than 0.");

            if (request.OrderLineId is not null)
            {
                // A fixed amount bigger than its own line would push the line
                // total negative — refuse rather than produce a negative item.
                var line = await _db.OrderLines
                    .AsNoTracking()
                    .FirstOrDefaultAsync(o => o.Id == request.OrderLineId && o.TicketId == request.TicketId, ct)
                    ?? throw new Domain.Common.DomainException("ORDER_NOT_FOUND", $"Order line {request.OrderLineId} not found on this ticket.");
                // Equal to the line total is allowed and brings the line to zero. Only a larger
                // amount is refused.
                if (request.FixedAmount.Value > line.TotalPrice)
                    throw new Domain.Common.DomainException(
                        "AMOUNT_EXCEEDS_LINE_TOTAL",
                        "Discount amount cannot exceed the line total.");
            }
            else if (request.FixedAmount.Value > ticket.Subtotal)
            {
                throw new Domain.Common.DomainException(
                    "AMOUNT_EXCEEDS_SUBTOTAL",
                    "Discount amount cannot exceed the subtotal.");
            }

            nameAr = "خصم مخصص";
            nameEn = "Custom Discount";
            appliedCalcTypeId = Guid.Empty;
            discountAmount = request.FixedAmount.Value;
        }
        else
            throw new Domain.Common.DomainException(
                "NO_DISCOUNT_SPECIFIED",
                "Must specify CalculationTypeId, Percentage, or FixedAmount.");

        // Rounding happens once, after every path has produced its raw amount, so the stored value
        // and the guards below see the same 2-decimal figure. Example: 10% of 33.35 is 3.335,
        // which rounds to 3.34 (AwayFromZero), not 3.33.
        discountAmount = Math.Round(discountAmount, 2, MidpointRounding.AwayFromZero);

        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // The write key is claimed inside the transaction and keyed by ticket id, so a retried
        // write on the same ticket is deduplicated together with the rows it writes.
        _tillWriteKeys.Claim(ticket.Id); // CorrelationId = ticket id

        if (request.OrderLineId is not null)
        {
            // The line is loaded again, this time tracked, because the earlier reads used
            // AsNoTracking and changes to them would not be saved.
            var line = await _db.OrderLines
                .FirstAsync(o => o.Id == request.OrderLineId && o.TicketId == request.TicketId, ct);
            line.ApplyLineDiscount(discountAmount);
            // The line change must be saved before the subtotal is recalculated, because that
            // query reads the database, not the in-memory line.
            await _db.SaveChangesAsync(ct);
            // Recompute the subtotal from scratch (not `+=` onto a stale
            // in-memory Subtotal) so a line discount stops double-deducting.
            var activeSubtotal = await TicketOperations.RecalculateActiveSubtotalAsync(_db, request.TicketId, ct);
            await TicketOperations.PersistRecalculatedTotalsAsync(_db, _autoTaxService, ticket, activeSubtotal, ct, zeroTotalSettles: false, follow: _follow);
        }
        else
        {
            // Existing ticket-level discounts (negative non-tax rows) count
            // toward the guard, so a further discount cannot push the ticket
            // below zero.
            var existingDiscounts = await _db.TicketCalculations
                .Where(c => c.TicketId == ticket.Id && !c.IsTax && c.Amount < 0)
                .SumAsync(c => c.Amount, ct);

            // The check runs inside the transaction, after the new amount is rounded. Example:
            // subtotal 50, existing rows summing to -30, new discount 25 gives 50 - 30 - 25 = -5,
            // so it is refused. A discount that lands exactly on 0 is allowed.
            if (ticket.Subtotal + existingDiscounts - discountAmount < 0)
                throw new Domain.Common.DomainException(
                    "DISCOUNT_EXCEEDS_TOTAL",
                    "Total discount cannot exceed the ticket subtotal.");

            // The amount is stored negated, so discounts are negative non-tax rows, which is the
            // shape the existing-discount sum looks for.
            var calc = new TicketCalculation(
                ticket.TenantId,
                ticket.Id,
                appliedCalcTypeId,
                nameAr,
                nameEn,
                -discountAmount,
                ticket.Currency,
                false,
                100,
                percentage);
            _db.TicketCalculations.Add(calc);
            await _db.SaveChangesAsync(ct);
            // A ticket-level discount leaves the line totals unchanged, so the stored Subtotal is
            // passed as it is. The new negative row is already saved, so the recalculation
            // includes it.
            await TicketOperations.PersistRecalculatedTotalsAsync(_db, _autoTaxService, ticket, ticket.Subtotal, ct, zeroTotalSettles: false, follow: _follow);
        }

        // The commit comes before the follow-up and the reload. Automation then sees only
        // committed data, and the returned DTO reflects what was stored.
        await tx.CommitAsync(ct);

        _logger.LogInformation("Discount applied to ticket {TicketId}", request.TicketId);
        await _follow.AfterCommitPendingAsync(ct);
        return await TicketOperations.ReloadAndMapAsync(_db, request.TicketId, ct);
    }

    /// <summary>
    /// Apply a SURCHARGE (<c>IsSurcharge</c> type) to a ticket.
    /// A surcharge is a once-per-ticket ADDITION of
    /// <c>CalculateSigned(subtotal)</c>, stored as a non-tax row.
    /// </summary>
    private async Task<TicketDto> ApplySurchargeAsync(
        Alnerio.Domain.POS.Aggregates.Ticket ticket,
        CalculationType calcType,
        ApplyDiscountCommand request,
        CancellationToken ct)
    {
        // A surcharge is not applied to a single line.
        if (request.OrderLineId is not null)
            throw new Alnerio.Domain.Common.DomainException(
                "SURCHARGE_TICKET_ONLY",
                "A surcharge applies to the whole ticket, not to one line.");

        // A surcharge is ONE-OFF per ticket: the same CalculationType twice is
        // refused rather than silently duplicated.
        var alreadyApplied = await _db.TicketCalculations.AnyAsync(
            c => c.TicketId == ticket.Id && c.CalculationTypeId == calcType.Id, ct);
        // This check is done before the transaction starts, so two concurrent requests could both
        // pass it. Only the write key claimed below sits inside the transaction.
        if (alreadyApplied)
            throw new Alnerio.Domain.Common.DomainException(
                "SURCHARGE_ALREADY_APPLIED",
                $"{calcType.NameEn} is already on this ticket.");

        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        _tillWriteKeys.Claim(ticket.Id);

        // The surcharge amount derives from the ticket's subtotal before it is added.
        var signed = calcType.CalculateSigned(ticket.Subtotal);
        var calc = new TicketCalculation(
            ticket.TenantId,
            ticket.Id,
            calcType.Id,
            calcType.NameAr,
            calcType.NameEn,
            signed,
            ticket.Currency,
            isTax: false,
            sortOrder: calcType.SortOrder);
        _db.TicketCalculations.Add(calc);
        await _db.SaveChangesAsync(ct);

        // Runs the ticket-level recalc with the surcharge row now in place.
        await TicketOperations.PersistRecalculatedTotalsAsync(_db, _autoTaxService, ticket, ticket.Subtotal, ct, zeroTotalSettles: false, follow: _follow);

        await tx.CommitAsync(ct);

        _logger.LogInformation("Surcharge {CalculationTypeId} applied to ticket {TicketId}",
            calcType.Id, ticket.Id);
        await _follow.AfterCommitPendingAsync(ct);
        return await TicketOperations.ReloadAndMapAsync(_db, ticket.Id, ct);
    }
}
