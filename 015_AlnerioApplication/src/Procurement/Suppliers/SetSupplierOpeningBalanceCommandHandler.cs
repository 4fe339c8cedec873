using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.SharedKernel;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Procurement.Suppliers;

/// <summary>Sets a supplier's opening balance — the what-we-owe-him figure taken
/// over from the old system.
///
/// <para><b>Guarded:</b> meaningful only while nothing has been booked for the
/// supplier — a booked bill or payment lands later in the ledger and the ordering
/// would be wrong. Once the supplier has any other history, the figure moves by an
/// adjustment, not by being re-opened.</para></summary>
public sealed class SetSupplierOpeningBalanceCommandHandler
    : IRequestHandler<SetSupplierOpeningBalanceCommand, SupplierBalanceDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;

    /// <summary>Composes the supplier opening-balance handler from tenant context, data access, and business calendar.</summary>
    public SetSupplierOpeningBalanceCommandHandler(
        ICurrentTenantService tenant, ITenantDbContext db, IBusinessCalendarProvider calendar)
        => (_tenant, _db, _calendar) = (tenant, db, calendar);

    /// <summary>Books or revises the supplier's opening figure while the account still holds the opening balance alone.</summary>
    public async Task<SupplierBalanceDto> Handle(SetSupplierOpeningBalanceCommand request, CancellationToken ct)
    {
        var calendar = await _calendar.GetAsync(ct);
        // A missing cut-over date defaults to today in the business calendar. A later date is
        // refused, so the opening entry never lands in the future.
        var cutOver = request.CutOverDate ?? calendar.Today();
        if (cutOver > calendar.Today())
            throw new DomainException("SUPPLIER_OPENING_BALANCE_FUTURE", "The cut-over date cannot be in the future.");

        if (!await _db.Suppliers.AnyAsync(s => s.Id == request.SupplierId && s.TenantId == _tenant.TenantId, ct))
            throw new NotFoundException(nameof(Supplier), request.SupplierId);
        if (!await _db.Branches.AnyAsync(b => b.Id == request.BranchId && b.TenantId == _tenant.TenantId, ct))
            throw new NotFoundException("Branch", request.BranchId);

        // The amount is stored in piasters as a long to avoid fractional rounding. For example,
        // 12.50 becomes 1250.
        long amount = Piasters.From(request.Amount);
        var occurredAtUtc = calendar.StartUtc(cutOver);

        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // The stamp is read inside the transaction so the later guarded update compares against
        // this read. AsNoTracking keeps the Supplier row out of SaveChanges, which would otherwise
        // write stale values back.
        var stamp = await _db.Suppliers.AsNoTracking()
            .Where(s => s.Id == request.SupplierId)
            .Select(s => new { s.LedgerSequence, s.CurrentBalance })
            .SingleAsync(ct);
        long readSequence = stamp.LedgerSequence;
        long readBalance = stamp.CurrentBalance;

        var existing = await _db.SupplierTransactions
            .FirstOrDefaultAsync(t => t.SupplierId == request.SupplierId && t.Type == "OpeningBalance", ct);

        if (existing is null)
        {
            // With no opening row, any sequence above zero means other entries exist. Appending
            // would place the opening figure after them.
            if (readSequence > 0) throw Locked();

            await SupplierLedger.AppendAsync(_db, _tenant.TenantId, request.SupplierId, request.BranchId,
                _tenant.UserId, occurredAtUtc,
                [new SupplierLedgerEntry("OpeningBalance", amount, Notes: request.Notes)], ct);
        }
        else
        {
            // Nothing else ahead of it in this supplier's ledger …
            if (readSequence != 1) throw Locked();

            existing.ReviseOpeningBalance(amount, occurredAtUtc, request.Notes);

            // The CurrentBalance and LedgerSequence filters act as an optimistic check. If another
            // writer booked or revised in between, no row matches and the update is rejected
            // rather than overwriting their balance.
            var rows = await _db.Suppliers
                .Where(s => s.Id == request.SupplierId
                            && s.LedgerSequence == 1
                            && s.CurrentBalance == readBalance)
                .ExecuteUpdateAsync(
                    s => s.SetProperty(x => x.CurrentBalance, amount), ct);
            // ExecuteUpdateAsync bypasses the change tracker, so this count is the only signal
            // that the guard held. Throwing here disposes the transaction uncommitted, discarding
            // the tracked revision.
            if (rows != 1) throw new DomainException("CONCURRENCY_CONFLICT", "This supplier's account changed at the same time. Nothing was saved — try again.");
        }

        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        // Sequence 1 is always true here: a first opening balance is the only entry, and a
        // revision only proceeds when the opening balance is the sole entry.
        return new SupplierBalanceDto(request.SupplierId, Piasters.ToEgp(amount), 1);
    }

    /// <summary>The error raised when the opening balance can no longer be set for the supplier.</summary>
    private static DomainException Locked() => new("SUPPLIER_OPENING_BALANCE_LOCKED",
        "The opening balance can only be set before anything else is booked for this supplier. Use an adjustment.");
}
