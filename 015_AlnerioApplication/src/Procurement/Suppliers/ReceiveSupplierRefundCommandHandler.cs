/*
 * Records money a supplier hands back, either as cash into an open shift drawer or onto an
 * external payment account, and books it as a Refund entry on the supplier's ledger. Handle first
 * looks for an entry already booked under the request's idempotency key and, when its stored
 * fields match the request, returns that entry instead of booking again. Otherwise RefundOnceAsync
 * checks the supplier, branch and amount and resolves where the money goes. It then adds the cash
 * movement and the ledger entry inside one transaction, saves and commits. A DbUpdateException
 * during booking is treated as a concurrent duplicate and settled by repeating the idempotency
 * lookup.
 */
using System.Linq.Expressions;
using FluentValidation;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Application.Shifts;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.SharedKernel;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Domain.Shifts.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Suppliers;

/// <summary>
/// Takes money back off a supplier — the mirror of <see cref="PaySupplierCommand"/>.
/// The refund lands either in the drawer (CashIn on the open shift) or on an
/// external payment account, and is booked on the supplier's ledger.
/// </summary>
public sealed partial record ReceiveSupplierRefundCommand : IRequest<SupplierPaymentDto>;

/// <summary>
/// Everything is scoped to the current tenant: every lookup filters on its TenantId, and its UserId
/// and TerminalId are stamped on the cash movement and the ledger entry.
/// </summary>
public sealed class ReceiveSupplierRefundCommandHandler : IRequestHandler<ReceiveSupplierRefundCommand, SupplierPaymentDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;
    private readonly Microsoft.Extensions.Logging.ILogger<ReceiveSupplierRefundCommandHandler> _logger;

    public ReceiveSupplierRefundCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IBusinessCalendarProvider calendar,
        Microsoft.Extensions.Logging.ILogger<ReceiveSupplierRefundCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _calendar = calendar;
        _logger = logger;
    }

    /// <summary>
    /// The result comes from SupplierPaymentReader whether the entry was just booked or already
    /// existed, so a retry receives the same shape of answer as the first call.
    /// </summary>
    public async Task<SupplierPaymentDto> Handle(ReceiveSupplierRefundCommand request, CancellationToken ct)
    {
        // The same entry retried: replay what was booked, as long as the click
        // still means the same thing.
        var existing = await ExistingAsync(request, ct);
        // ExistingAsync throws rather than returning null when the key was already spent by a
        // different request, so reaching here means a true replay.
        if (existing is not null)
            return await SupplierPaymentReader.ReadAsync(_db, _tenant.TenantId,
                (await _calendar.GetAsync(ct)).IanaZoneId(), existing, ct);

        try
        {
            return await RefundOnceAsync(request, ct);
        }
        catch (DbUpdateException)
        {
            // Another delivery of the same click booked the entry first.
            var booked = await ExistingAsync(request, ct);
            // No entry under this key means the save failed for another reason, so the original
            // exception must surface.
            if (booked is null) throw;
            return await SupplierPaymentReader.ReadAsync(_db, _tenant.TenantId,
                (await _calendar.GetAsync(ct)).IanaZoneId(), booked, ct);
        }
    }

    private async Task<SupplierPaymentDto> RefundOnceAsync(ReceiveSupplierRefundCommand request, CancellationToken ct)
    {
        // The calendar supplies both the ledger timestamp and the zone the reader uses to present
        // it.
        var calendar = await _calendar.GetAsync(ct);

        var supplier = await _db.Suppliers.AsNoTracking().FirstOrDefaultAsync(
                s => s.Id == request.SupplierId && s.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException("Supplier", request.SupplierId);

        // Only existence matters here, so AnyAsync avoids loading the branch.
        if (!await _db.Branches.AnyAsync(b => b.Id == request.BranchId && b.TenantId == _tenant.TenantId, ct))
            throw new NotFoundException("Branch", request.BranchId);

        var amountPiasters = Alnerio.Domain.Common.SharedKernel.Piasters.From(request.Amount);
        // Anything that converts to zero or fewer piasters is rejected before any drawer or
        // account is touched.
        if (amountPiasters <= 0)
            throw new DomainException("SUPPLIER_REFUND_AMOUNT_INVALID",
                "A refund must be at least one piaster.");

        // A refund lands either in the drawer or back on an electronic
        // account — the same two sources the payment takes, in the other
        // order.
        var sourceIsDrawer = request.Source == "Drawer";
        // Exactly one of these ends up set: inShiftId for a drawer refund, account for an external
        // one, and the other stays null on the ledger entry.
        Guid? inShiftId = null;
        PaymentMethod? account = null;
        if (sourceIsDrawer)
        {
            var drawer = await ShiftDrawers.ResolveForMoneyAsync(_db, _tenant,
                request.BranchId, request.DrawerTerminalId, ct);
            // A drawer without an open shift cannot take cash, so the request fails before the
            // transaction starts.
            inShiftId = drawer.ShiftId
                ?? throw new DomainException("SUPPLIER_REFUND_REQUIRES_SHIFT",
                    "Taking a refund into the drawer needs an open shift on this branch.");
        }
        else
        {
            account = await SupplierPaymentMethods.ExternalAsync(_db, request.PaymentMethodId, ct);
        }

        // If anything below throws before CommitAsync, disposing the transaction rolls back the
        // shift pin, the cash movement and the ledger entry together.
        await using var txn = await _db.Database.BeginTransactionAsync(ct);

        CashMovement? movement = null;
        if (sourceIsDrawer)
        {
            // The shift has to still be open to take new money in.
            await Alnerio.Application.Shifts.ShiftPayments.PinOpenShiftAsync(_db, inShiftId, ct);
            // The shift is read without tracking, so the new movement must be added to
            // CashMovements explicitly or it would never be saved.
            var shift = await _db.Shifts.AsNoTracking().FirstAsync(s => s.Id == inShiftId, ct);
            // The movement is recorded in pounds, so the piaster amount is converted back with
            // ToEgp.
            movement = shift.AddCashMovement("CashIn",
                Alnerio.Domain.Common.SharedKernel.Piasters.ToEgp(amountPiasters),
                SupplierPaymentMethods.CashInReason("استرداد من مورد", supplier),
                _tenant.UserId, _tenant.TerminalId);
            _db.CashMovements.Add(movement);
        }

        // The refund has to fit inside the credit the supplier holds.
        var entries = await SupplierLedger.AppendAsync(
            _db, _tenant.TenantId, supplier.Id, request.BranchId, _tenant.UserId, calendar.UtcNow(),
            [new SupplierLedgerEntry(
                Type: "Refund",
                Amount: amountPiasters,
                SupplierReference: request.Reference,
                PaymentSource: request.Source,
                PaymentMethodId: account?.Id,
                ShiftId: inShiftId,
                CashMovementId: movement?.Id,
                IdempotencyKey: request.IdempotencyKey,
                Notes: request.Notes)],
            ct, SupplierLedgerGuards.RefundWithinCredit);
        // Exactly one entry was passed to AppendAsync, so the first result is the refund just
        // booked.
        var entry = entries[0];

        // A DbUpdateException raised by this save is the one Handle catches to detect a duplicate
        // booking.
        await _db.SaveChangesAsync(ct);
        await txn.CommitAsync(ct);

        _logger.LogInformation(
            "Supplier {SupplierId} refunded {Amount} piasters into {Source}",
            supplier.Id, amountPiasters, request.Source);

        return await SupplierPaymentReader.ReadAsync(_db, _tenant.TenantId,
            calendar.IanaZoneId(), entry, ct);
    }

    /// <summary>
    /// Returns null when there is nothing to replay, the stored entry when the request repeats it,
    /// and throws when the key belongs to a different request.
    /// </summary>
    private async Task<SupplierTransaction?> ExistingAsync(ReceiveSupplierRefundCommand request, CancellationToken ct)
    {
        // Without a key no deduplication is possible, so every keyless request books a new refund.
        if (request.IdempotencyKey is null) return null;
        var found = await _db.SupplierTransactions.AsNoTracking().FirstOrDefaultAsync(
            t => t.TenantId == _tenant.TenantId && t.SupplierId == request.SupplierId
              && t.IdempotencyKey == request.IdempotencyKey, ct);
        if (found is null) return null;
        // A matching occurrence replays. A different request wearing a spent
        // key is refused.
        var paymentMethodId = request.Source == "Drawer" ? null : request.PaymentMethodId;
        // The payment method is compared as null for drawer refunds, matching what RefundOnceAsync
        // stores, so a drawer retry carrying a stray PaymentMethodId still replays.
        if (found.Type != "Refund"
            || SupplierRefundRequestHash.Of(found.BranchId, found.Amount, found.PaymentSource, found.PaymentMethodId,
                found.SupplierReference, found.Notes)
                != SupplierRefundRequestHash.Of(request.BranchId,
                    Alnerio.Domain.Common.SharedKernel.Piasters.From(request.Amount),
                    request.Source, paymentMethodId, request.Reference, request.Notes))
        {
            // The same key on an entry that is not a Refund, or that has a different amount,
            // branch, source, reference or notes, is refused instead of replayed.
            throw IdempotencyKeyReused.For("supplier entry", found.Id, null, "supplier");
        }
        return found;
    }
}
