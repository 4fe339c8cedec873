/*
 * Records a hand-made, signed correction to a supplier's balance at one branch. The validator
 * rejects empty ids, a zero amount and a blank or over-long reason. The handler checks that the
 * supplier and the branch both belong to the current tenant. Then, in one transaction, it appends
 * a single Adjustment entry through the supplier ledger, saves, commits, and returns the new
 * entry's balance and sequence.
 */
using FluentValidation;
using Alnerio.Domain.Common.SharedKernel;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Procurement.Suppliers;

/// <summary>The ledger's hand-edit surface: a SIGNED Adjustment of EGP, for bootstraps, corrections, and writing
/// off. A hand-edit of NOTHING (Amount 0) is rejected.</summary>
public sealed record AdjustSupplierBalanceCommand(
    Guid SupplierId, Guid BranchId, decimal Amount, string Reason) :
    IRequest<SupplierBalanceDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "suppliers:adjust_balance";
    string IRequireFeature.RequiredFeature => "Procurement";
}

public sealed class AdjustSupplierBalanceCommandValidator : AbstractValidator<AdjustSupplierBalanceCommand>
{
    public AdjustSupplierBalanceCommandValidator()
    {
        RuleFor(x => x.SupplierId).NotEmpty();
        RuleFor(x => x.BranchId).NotEmpty();
        // Non-zero — an accounting action needs a sign and a magnitude.
        RuleFor(x => x.Amount).NotEqual(0m);
        // The reason becomes the ledger entry's notes, so it must be present and at most 500
        // characters.
        RuleFor(x => x.Reason).NotEmpty().MaximumLength(500);
    }
}

/// <summary>Flow (one transaction): Supplier exists in tenant, Branch exists in tenant; append
/// (Adjustment, amount, occurredAt = clock UtcNow, receipt null); SaveChanges; Commit; return the new balance
/// + sequence.</summary>
public sealed class AdjustSupplierBalanceCommandHandler :
    IRequestHandler<AdjustSupplierBalanceCommand, SupplierBalanceDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;

    public AdjustSupplierBalanceCommandHandler(
        ICurrentTenantService tenant, ITenantDbContext db, IBusinessCalendarProvider calendar)
    {
        _tenant = tenant;
        _db = db;
        _calendar = calendar;
    }

    public async Task<SupplierBalanceDto> Handle(AdjustSupplierBalanceCommand request, CancellationToken ct)
    {
        // The entry's timestamp is taken from this calendar's UtcNow rather than read directly
        // from the system clock.
        var cal = await _calendar.GetAsync(ct);

        // Both lookups filter on the current tenant, so an id belonging to another tenant reports
        // not found instead of being posted to.
        if (!await _db.Suppliers.AnyAsync(s => s.Id == request.SupplierId && s.TenantId == _tenant.TenantId, ct))
            throw new NotFoundException(nameof(Supplier), request.SupplierId);
        if (!await _db.Branches.AnyAsync(b => b.Id == request.BranchId && b.TenantId == _tenant.TenantId, ct))
            throw new NotFoundException("Branch", request.BranchId);

        // The existence checks run before the transaction opens; the append, save and commit all
        // share it, so a failure before commit leaves nothing written.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        var created = await SupplierLedger.AppendAsync(_db,
            _tenant.TenantId,
            request.SupplierId,
            request.BranchId,
            _tenant.UserId,
            cal.UtcNow(),
            [
                new SupplierLedgerEntry(
                    Type: "Adjustment",
                    Amount: Piasters.From(request.Amount), // signed
                    Notes: request.Reason)
            ],
            ct);

        // The save comes before the commit so the new entry is written inside the open
        // transaction.
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // Only one entry was appended, so the first returned row holds the balance after it and
        // its sequence; the balance is converted from piasters back to EGP.
        return new SupplierBalanceDto(
            request.SupplierId,
            Piasters.ToEgp(created[0].BalanceAfter),
            created[0].Sequence);
    }
}
