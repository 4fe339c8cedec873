/*
 * Builds one page of a supplier's statement of account for one tenant. It loads the supplier,
 * branch names and tenant settings, then inside one read snapshot computes the opening balance,
 * the range's debit and credit totals, the row count, the sum of rows on earlier pages, the page
 * rows and the stored ledger balance. After the snapshot it resolves labels for the page rows in
 * keyed batches. It then walks the page, keeping a running balance, and converts piaster amounts
 * with Piasters.ToEgp.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Common.Time;
using Alnerio.Domain.Common.SharedKernel;
using Alnerio.Domain.Procurement.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Procurement.Statement;

/// <summary>Assembles the supplier statement of account (statement-of-account report).</summary>
public static class SupplierStatementReader
{
    public const int PageSize = 100;

    public const int PrintLimit = 5000;

    public const int MaxRangeDays = 366;

    /// <summary>Reads one page of a supplier's statement of account.</summary>
    public static async Task<SupplierStatementDto> ReadAsync(
        ITenantDbContext db,
        IReadSnapshot snapshot,
        Guid tenantId,
        BusinessCalendar calendar,
        Guid supplierId,
        DateOnly? from,
        DateOnly? to,
        int page,
        int take,
        CancellationToken ct)
    {
        // Throws NotFoundException when no supplier has this id, or when it belongs to another
        // tenant.
        var supplier = await db.Suppliers.AsNoTracking().FirstOrDefaultAsync(
            s => s.Id == supplierId && s.TenantId == tenantId, ct)
            ?? throw new NotFoundException(nameof(Domain.Procurement.Entities.Supplier), supplierId);

        // A line whose branch id is not in this map gets an empty branch name.
        var branches = await db.Branches.AsNoTracking()
            .Where(b => b.TenantId == tenantId)
            .ToDictionaryAsync(b => b.Id, b => b.Name, ct);

        // Settings may be absent; the business name then becomes an empty string and the Arabic
        // name null.
        var settings = await db.TenantSettings.AsNoTracking().FirstOrDefaultAsync(s => s.TenantId == tenantId, ct);

        // Missing bounds default to the calendar's month start and today; RangeUtc turns them into
        // a UTC range whose upper bound is excluded.
        var fromDate = from ?? calendar.MonthStart();
        var toDate = to ?? calendar.Today();
        var (fromUtc, toUtcExclusive) = calendar.RangeUtc(fromDate, toDate);

        // Computed in long so that page times take cannot overflow, then capped at int.MaxValue;
        // for example, page 3 with take 100 gives skip 200.
        var skipLong = (long)(page - 1) * take;
        var skip = skipLong > int.MaxValue ? int.MaxValue : (int)skipLong;

        long openingBalance, debitMinor, creditMinor, balanceBeforePage, ledgerBalance;
        int total;
        List<SupplierTransaction> paged;

        // The queries in this block share one snapshot, so the totals, the page and the ledger
        // balance are read at the same point in time.
        await using (await snapshot.BeginAsync(db, ct))
        {
            var query = db.SupplierTransactions.AsNoTracking()
                .Where(t => t.TenantId == tenantId && t.SupplierId == supplierId);

            var ranged = query.Where(t => t.CreatedAt >= fromUtc && t.CreatedAt < toUtcExclusive);

            // Sums every signed amount before the range start; positive amounts are debits and
            // negative ones credits.
            openingBalance = await query
                .Where(t => t.CreatedAt < fromUtc)
                .SumAsync(t => t.Amount, ct);

            debitMinor = await ranged.Where(t => t.Amount > 0).SumAsync(t => t.Amount, ct);
            // Credits are negated so the total is a positive magnitude.
            creditMinor = await ranged.Where(t => t.Amount < 0).SumAsync(t => -t.Amount, ct);

            total = await ranged.CountAsync(ct);

            var ordered = ranged.OrderBy(t => t.Sequence);

            // Sums the rows on earlier pages in the same Sequence order, so the running balance
            // carries over between pages; page 3 with take 100 sums the first 200 rows.
            balanceBeforePage = skip == 0 ? 0L : await ordered
                .Take(skip)
                .SumAsync(t => t.Amount, ct);

            paged = await ordered
                .Skip(skip)
                .Take(take)
                .ToListAsync(ct);

            // The supplier's stored CurrentBalance, reported apart from the closing balance
            // computed from transactions.
            ledgerBalance = await db.Suppliers.AsNoTracking()
                .Where(s => s.Id == supplierId && s.TenantId == tenantId)
                .Select(s => s.CurrentBalance)
                .SingleAsync(ct);
        }

        // Purchase-invoice and supplier-return numbers, resolved as one keyed `WHERE IN` per page.
        var invoiceIds = paged.Where(r => r.DocumentType == "PurchaseInvoice" && r.DocumentId.HasValue)
            .Select(r => r.DocumentId!.Value).Distinct().ToList();
        // The database is not queried when the page has no purchase-invoice rows.
        var invoiceNumbers = invoiceIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.PurchaseInvoices.AsNoTracking()
                .Where(p => invoiceIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Number, ct);

        var returnIds = paged.Where(r => r.DocumentType == "SupplierReturn" && r.DocumentId.HasValue)
            .Select(r => r.DocumentId!.Value).Distinct().ToList();
        // A return is labelled "Number / CreditNoteReference" when a reference exists, otherwise
        // by its number alone.
        var returnNumbers = returnIds.Count == 0
            ? new Dictionary<Guid, string>()
            : (await db.SupplierReturns.AsNoTracking()
                .Where(r => returnIds.Contains(r.Id))
                .Select(r => new { r.Id, r.Number, r.CreditNoteReference })
                .ToListAsync(ct))
              .ToDictionary(r => r.Id, r => r.CreditNoteReference is null ? r.Number : r.Number + " / " + r.CreditNoteReference);

        // One keyed `WHERE Id IN (:ids)` resolution per page for payment-method names.
        var methodIds = paged.Where(r => r.PaymentMethodId.HasValue)
            .Select(r => r.PaymentMethodId!.Value).Distinct().ToList();
        // Maps each method id to its name pair; a missing id gives (null, null) at the line
        // lookup.
        var methodNames = methodIds.Count == 0
            ? new Dictionary<Guid, (string Name, string? NameAr)>()
            : (await db.PaymentMethods.AsNoTracking()
                .Where(p => methodIds.Contains(p.Id))
                .Select(p => new { p.Id, p.Name, p.NameAr })
                .ToListAsync(ct))
              .ToDictionary(p => p.Id, p => (p.Name, p.NameAr));

        // One keyed `WHERE Id IN (:ids)` resolution per page for the recorder's full name.
        var userIds = paged.Select(r => r.CreatedByUserId).Distinct().ToList();
        // Each page row has a recorder id, so this lookup runs even when the page is empty.
        var recorders = await db.UserProfiles.AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        var lines = new List<SupplierStatementLineDto>(paged.Count);
        // Starts from the opening balance plus the earlier pages, so each line shows the
        // cumulative balance; opening 1000, earlier 500 and a row of +200 give 1700 piasters.
        var running = openingBalance + balanceBeforePage;
        foreach (var t in paged)
        {
            running += t.Amount;

            // Document numbers are looked up by id, in the invoice map first and then the return
            // map.
            var paymentMethodName = t.PaymentMethodId is { } mid && methodNames.TryGetValue(mid, out var mn) ? mn : (null, null);
            lines.Add(new SupplierStatementLineDto(
                t.Id,
                t.Sequence,
                DateTime.SpecifyKind(t.CreatedAt, DateTimeKind.Utc),
                t.Type,
                t.DocumentType,
                t.DocumentId,
                t.DocumentId is { } did
                    ? (invoiceNumbers.TryGetValue(did, out var inv) ? inv : returnNumbers.TryGetValue(did, out var ret) ? ret : null)
                    : null,
                t.SupplierReference,
                t.PaymentSource,
                paymentMethodName.Item1,
                paymentMethodName.Item2,
                t.Notes,
                t.BranchId,
                branches.TryGetValue(t.BranchId, out var bn) ? bn : string.Empty,
                t.Amount > 0 ? Piasters.ToEgp(t.Amount) : 0m,
                t.Amount < 0 ? Piasters.ToEgp(-t.Amount) : 0m,
                Piasters.ToEgp(running),
                recorders.TryGetValue(t.CreatedByUserId, out var recorder) ? recorder : null));
        }

        // Closing balance is opening + debit − credit in piasters before conversion, for example
        // 10000 + 5000 − 3000 = 12000; the paged result carries the range's full row count.
        return new SupplierStatementDto(
            supplier.Id,
            supplier.NameAr,
            supplier.NameEn,
            supplier.Phone,
            fromDate,
            toDate,
            calendar.IanaZoneId(),
            settings?.BusinessName ?? string.Empty,
            settings?.BusinessNameAr,
            Piasters.ToEgp(openingBalance),
            Piasters.ToEgp(debitMinor),
            Piasters.ToEgp(creditMinor),
            Piasters.ToEgp(openingBalance + debitMinor - creditMinor),
            Piasters.ToEgp(ledgerBalance),
            new PagedResult<SupplierStatementLineDto>(lines, total, page, take));
    }
}
