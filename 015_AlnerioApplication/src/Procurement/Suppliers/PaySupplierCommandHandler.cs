/*
 * Records one supplier payment per request and returns it as a DTO. Handle first looks for a prior
 * payment under the same supplier and idempotency key, and only otherwise calls PayOnceAsync.
 * PayOnceAsync validates the supplier, branch and amount, and resolves either the open shift or
 * the external method. It then writes the optional cash movement and the ledger entry in one
 * database transaction, and reads the stored entry back. A DbUpdateException raised while saving
 * is treated as a lost race and answered by replaying the stored entry.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Alnerio.Domain.Common;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Domain.Common.SharedKernel;
using Alnerio.Domain.Shifts.Entities;
using Alnerio.Mediation;
using Alnerio.Application.Common.Audit;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Shifts;
using Alnerio.Application.Procurement.DTOs;

namespace Alnerio.Application.Procurement.Suppliers;

/// <summary>
/// Pays a supplier. From the <b>drawer</b> a <c>CashOut</c> is written on the open shift; from an
/// <b>external</b> method no cash moves at all (money that never becomes cash never lives in the
/// drawer). Either way a negative <c>Payment</c> entry is appended to the supplier ledger.
/// <para>
/// Replay-safe on <b>(supplier, idempotency key)</b>: a repeated key returns the payment that was
/// already recorded.
/// </para>
/// </summary>
public sealed class PaySupplierCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    IBusinessCalendarProvider calendar,
    ILogger<PaySupplierCommandHandler> logger,
    IAuditOutcome audit) : IRequestHandler<PaySupplierCommand, SupplierPaymentDto>
{
    public async Task<SupplierPaymentDto> Handle(PaySupplierCommand request, CancellationToken ct)
    {
        // The replay check runs before any validation, so a repeated request writes no second cash
        // movement or ledger entry.
        var existing = await ExistingAsync(request, ct);
        if (existing != null)
            return await SupplierPaymentReader.ReadAsync(db, tenant.TenantId,
                (await calendar.GetAsync(ct)).IanaZoneId(), existing, ct);

        try
        {
            return await PayOnceAsync(request, ct);
        }
        catch (DbUpdateException)
        {
            // A lost key race replays the payment that won it.
            var replayed = await ExistingAsync(request, ct)
                ?? throw new InvalidOperationException("Payment vanished after a unique-key conflict.");
            // If the winning entry differs in shape, ExistingAsync throws the reuse error here
            // instead of replaying.
            return await SupplierPaymentReader.ReadAsync(db, tenant.TenantId,
                (await calendar.GetAsync(ct)).IanaZoneId(), replayed, ct);
        }
    }

    /// <summary>The payment this command replays, or null — by (supplier, idempotency key).
    /// A reused key on another shape is refused.</summary>
    private async Task<SupplierTransaction?> ExistingAsync(PaySupplierCommand request, CancellationToken ct)
    {
        // Without a key every call is a new payment.
        if (request.IdempotencyKey == null) return null;
        var found = await db.SupplierTransactions.AsNoTracking()
            .FirstOrDefaultAsync(t =>
                t.TenantId == tenant.TenantId
                && t.SupplierId == request.SupplierId
                && t.IdempotencyKey == request.IdempotencyKey, ct);
        if (found == null) return null;

        // Ledger payments are stored negated, so the request amount is converted and negated
        // before comparing. Drawer payments keep no method, so a drawer retry that carries a stray
        // PaymentMethodId still matches.
        var sameShape = found.Type == "Payment"
            && found.BranchId == request.BranchId
            && found.Amount == -Piasters.From(request.Amount)
            && found.PaymentSource == request.Source
            && found.PaymentMethodId == (request.Source == "Drawer"
                ? null : request.PaymentMethodId);
        // Same key with different content is refused rather than silently returning the earlier
        // payment.
        if (!sameShape)
            throw IdempotencyKeyReused.For("supplier entry", found.Id, null, "supplier");
        return found;
    }

    private async Task<SupplierPaymentDto> PayOnceAsync(PaySupplierCommand request, CancellationToken ct)
    {
        // The calendar is read once, so the ledger timestamp and the zone used for the DTO come
        // from one snapshot.
        var c = await calendar.GetAsync(ct);

        var supplier = await db.Suppliers.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == request.SupplierId && s.TenantId == tenant.TenantId, ct)
            ?? throw new NotFoundException("Supplier", request.SupplierId);
        if (!await db.Branches.AnyAsync(b => b.Id == request.BranchId && b.TenantId == tenant.TenantId, ct))
            throw new NotFoundException("Branch", request.BranchId);

        var amount = Piasters.From(request.Amount);
        // The check runs after conversion, so it applies to the piaster value: zero and negatives
        // fail.
        if (amount <= 0)
            throw new DomainException("SUPPLIER_PAYMENT_AMOUNT_INVALID", "A payment must be at least one piaster.");

        var drawer = request.Source == "Drawer";
        Guid? shiftId = null;
        PaymentMethod? method = null;
        if (drawer)
        {
            // The shift is resolved before the transaction opens; a branch with no open shift
            // fails without writing anything.
            shiftId = (await ShiftDrawers.ResolveForMoneyAsync(
                db, tenant, request.BranchId, request.DrawerTerminalId, ct)).ShiftId
                ?? throw new DomainException("SUPPLIER_PAYMENT_REQUIRES_SHIFT",
                    "Paying from the drawer needs an open shift on this branch.");
        }
        else
            method = await SupplierPaymentMethods.ExternalAsync(db, request.PaymentMethodId, ct);

        // The cash movement and the ledger entry commit together; if anything throws before
        // CommitAsync, disposing the transaction rolls both back.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        CashMovement? movement = null;
        if (drawer)
        {
            // Called inside the transaction and before the shift is read for the cash movement.
            await ShiftPayments.PinOpenShiftAsync(db, shiftId, ct);
            var shift = await db.Shifts.AsNoTracking().FirstAsync(s => s.Id == shiftId, ct);
            // The cash movement takes the amount converted back from piasters, while the ledger
            // keeps piasters.
            movement = shift.AddCashMovement("CashOut", Piasters.ToEgp(amount),
                SupplierPaymentMethods.CashOutReason(supplier), tenant.UserId, tenant.TerminalId);
            db.CashMovements.Add(movement);
        }

        // The entry links the shift and movement ids, which are both null for external payments,
        // and stores the key that later replays match on.
        var appended = await SupplierLedger.AppendAsync(db, tenant.TenantId, supplier.Id,
            request.BranchId, tenant.UserId, c.UtcNow(), [new SupplierLedgerEntry(
                "Payment",
                -amount,
                null,
                null,
                request.Reference,
                request.Source,
                method?.Id,
                shiftId,
                movement?.Id,
                request.IdempotencyKey,
                request.Notes)], ct);
        // A conflicting key surfaces here as a DbUpdateException and reaches the catch in Handle.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        logger.LogInformation("Supplier {SupplierId} paid {Amount} piasters from {Source}",
            supplier.Id, amount, request.Source);
        // Exactly one entry was appended, so index 0 is the payment.
        return await SupplierPaymentReader.ReadAsync(db, tenant.TenantId, c.IanaZoneId(),
            appended[0], ct);
    }
}
