/*
 * Replaces a ticket's non-tax calculations with the requested ones, then recomputes and stores its
 * totals and returns a freshly loaded ticket DTO. The handler loads the ticket untracked, checks
 * it can be modified, fetches the requested calculation types for the current tenant, deletes the
 * ticket's existing non-tax calculation rows and adds one row per requested non-tax type. All of
 * this runs in one transaction that also persists the new totals, and status follow-up work runs
 * only after commit. The validator checks only the request's shape, not whether the ids exist.
 */
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.Common;
using FluentValidation;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

/// <summary>
/// Applies calculations (surcharges, discounts, tax) to a ticket.
/// The handler looks up each calculation type, computes the amount,
/// creates TicketCalculation records, and recalculates the ticket total.
/// </summary>
public partial record ApplyCalculationsCommand;

/// <summary>
/// Handles <see cref="ApplyCalculationsCommand"/>.
/// </summary>
public class ApplyCalculationsCommandHandler : IRequestHandler<ApplyCalculationsCommand, TicketDto>
{
    private readonly ICurrentTenantService _tenantService;
    private readonly ITenantDbContext _db;
    private readonly AutoTaxService _autoTaxService;
    private readonly TicketStatusFollow _follow;
    private readonly ILogger<ApplyCalculationsCommandHandler> _logger;

    public ApplyCalculationsCommandHandler(
        ICurrentTenantService tenantService,
        ITenantDbContext db,
        AutoTaxService autoTaxService,
        TicketStatusFollow follow,
        ILogger<ApplyCalculationsCommandHandler> logger)
    {
        _tenantService = tenantService;
        _db = db;
        _autoTaxService = autoTaxService;
        _follow = follow;
        _logger = logger;
    }

    public async Task<TicketDto> Handle(
        ApplyCalculationsCommand request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Applying {Count} calculations to ticket {TicketId}",
            request.Calculations.Count, request.TicketId);

        var ticket = await _db.Tickets
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == request.TicketId, ct)
            ?? throw new NotFoundException(nameof(Ticket), request.TicketId);
        TicketOperations.EnsureModifiable(ticket);

        var calcTypeIds = request.Calculations.Select(c => c.CalculationTypeId).ToList();

        // Types are filtered by the current tenant, so an id belonging to another tenant is
        // missing here and later throws CALC_TYPE_NOT_FOUND.
        var calcTypes = await _db.CalculationTypes
            .AsNoTracking()
            .Where(c => calcTypeIds.Contains(c.Id) && c.TenantId == _tenantService.TenantId)
            .ToListAsync(ct);

        // If the loop throws for a missing or inactive type, the transaction is disposed without
        // commit, so the delete below is rolled back and the ticket keeps its old calculations.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // ExecuteDeleteAsync runs immediately in the database, bypassing the change tracker. Rows
        // with IsTax set survive, so tax lines are never replaced by this command.
        await _db.TicketCalculations
            .Where(c => c.TicketId == request.TicketId && !c.IsTax)
            .ExecuteDeleteAsync(ct);

        foreach (var calcRequest in request.Calculations)
        {
            // Duplicate type ids in the request are not merged, so each produces its own row.
            var calcType = calcTypes.FirstOrDefault(c => c.Id == calcRequest.CalculationTypeId)
                ?? throw new DomainException("CALC_TYPE_NOT_FOUND",
                    $"Calculation type {calcRequest.CalculationTypeId} not found.");

            if (!calcType.IsActive)
                throw new DomainException("CALC_TYPE_INACTIVE",
                    $"Calculation type {calcType.NameEn} is inactive and can no longer be applied.");

            // Tax types pass both checks but add no row.
            if (!calcType.IsTax)
            {
                // Every amount is computed from the same loaded subtotal, so calculations do not
                // compound on one another.
                var amount = calcType.CalculateSigned(ticket.Subtotal);
                var ticketCalc = new TicketCalculation(
                    ticket.TenantId, ticket.Id, calcType.Id,
                    calcType.NameAr, calcType.NameEn, amount, ticket.Currency,
                    false, calcType.SortOrder);
                _db.TicketCalculations.Add(ticketCalc);
            }
        }

        await _db.SaveChangesAsync(ct);

        // Zero-total settling is turned off, so a zero total from discounts does not settle the
        // ticket here.
        await TicketOperations.PersistRecalculatedTotalsAsync(
            _db, _autoTaxService, ticket, ticket.Subtotal, ct,
            zeroTotalSettles: false, follow: _follow);

        await tx.CommitAsync(ct);
        _logger.LogInformation("Calculations applied to ticket {TicketId}", request.TicketId);

        // Runs after commit so follow-up work acts only on changes that were actually saved.
        await _follow.AfterCommitPendingAsync(ct);
        // The untracked ticket loaded earlier is stale after the totals update, so the result is
        // read again.
        return await TicketOperations.ReloadAndMapAsync(_db, request.TicketId, ct);
    }
}

// ═════════════════════════════════════════════
// Validator
// ═════════════════════════════════════════════

/// <summary>
/// Validates <see cref="ApplyCalculationsCommand"/> input.
/// </summary>
public class ApplyCalculationsCommandValidator : AbstractValidator<ApplyCalculationsCommand>
{
    public ApplyCalculationsCommandValidator()
    {
        RuleFor(x => x.TicketId)
            .NotEmpty().WithMessage("Ticket ID is required.");

        RuleFor(x => x.Calculations)
            .NotEmpty().WithMessage("At least one calculation is required.");

        // Each entry needs a non-empty type id; duplicates pass validation.
        RuleForEach(x => x.Calculations).ChildRules(calc =>
        {
            calc.RuleFor(c => c.CalculationTypeId)
                .NotEmpty().WithMessage("Calculation type ID is required.");
        });
    }
}
