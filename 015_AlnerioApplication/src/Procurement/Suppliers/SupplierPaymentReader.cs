using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Domain.Common.SharedKernel;
using Alnerio.Domain.Procurement.Entities;

using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Procurement.Suppliers;

/// <summary>
/// Builds a <see cref="SupplierPaymentDto"/> from a <see cref="SupplierTransaction"/>
/// row.
/// </summary>
/// <remarks>
/// The amount is the absolute value of the row's amount. This is
/// delivery/serialisation, not a domain use case, so it reads the database
/// rather than the domain repositories.
/// </remarks>
public static class SupplierPaymentReader {
    public static async Task<SupplierPaymentDto> ReadAsync(
        ITenantDbContext db, Guid tenantId, string timeZone,
        SupplierTransaction row, CancellationToken ct) {
        // FirstAsync throws if the supplier row is missing, unlike the lookups below that fall
        // back to defaults, so a receipt is never built without supplier names.
        var supplier = await db.Suppliers.AsNoTracking()
            .Where(s => s.Id == row.SupplierId)
            .Select(s => new { s.NameAr, s.NameEn })
            .FirstAsync(ct);
        // A missing branch yields an empty name rather than failing.
        var branchName = await db.Branches.AsNoTracking()
            .Where(b => b.Id == row.BranchId).Select(b => b.Name)
            .FirstOrDefaultAsync(ct) ?? string.Empty;

        // The payment's method names — resolved from the CURRENT method (the
        // dto carries the current method's names, not a snapshot).
        string? paymentMethodName = null;
        string? paymentMethodNameAr = null;
        // With no method id, both method names stay null.
        if (row.PaymentMethodId is { } methodId) {
            var method = await db.PaymentMethods.AsNoTracking()
                .Where(p => p.Id == methodId)
                .Select(p => new { p.Name, p.NameAr })
                .FirstOrDefaultAsync(ct);
            // A method id that no longer matches a row also leaves both names null.
            paymentMethodName = method?.Name;
            paymentMethodNameAr = method?.NameAr;
        }

        // Null when no profile matches the recording user.
        var createdBy = await db.UserProfiles.AsNoTracking()
            .Where(u => u.Id == row.CreatedByUserId).Select(u => u.FullName)
            .FirstOrDefaultAsync(ct);
        // Without tenant settings, the English business name is empty and the Arabic one null.
        var tenant = await db.TenantSettings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.TenantId == tenantId, ct);

        // Only the amount is made absolute, so it is never negative. The running balance keeps its
        // sign, and CreatedAt is marked UTC so it is not read as local time.
        return new SupplierPaymentDto(
            row.Id, row.SupplierId, supplier.NameAr, supplier.NameEn,
            row.BranchId, branchName, Piasters.ToEgp(Math.Abs(row.Amount)),
            row.PaymentSource ?? string.Empty,
            row.PaymentMethodId, paymentMethodName, paymentMethodNameAr,
            row.SupplierReference, row.Notes, row.ShiftId, row.Sequence,
            Piasters.ToEgp(row.BalanceAfter),
            DateTime.SpecifyKind(row.CreatedAt, DateTimeKind.Utc),
            createdBy, tenant?.BusinessName ?? string.Empty, tenant?.BusinessNameAr,
            timeZone, row.Type);
    }
}
