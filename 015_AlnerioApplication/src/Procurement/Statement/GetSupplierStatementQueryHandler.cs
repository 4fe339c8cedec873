using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Statement;

/// The supplier's account statement for a chosen date range: one chronological
/// account with the running balance, one page at a time or all of it for export.
public sealed class GetSupplierStatementQueryHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    IReadSnapshot snapshot,
    IBusinessCalendarProvider calendar) : IRequestHandler<GetSupplierStatementQuery, SupplierStatementDto>
{
    public async Task<SupplierStatementDto> Handle(GetSupplierStatementQuery request, CancellationToken ct)
    {
        // The business calendar is loaded before reading, and the same calendar serves the whole
        // statement.
        var business = await calendar.GetAsync(ct);
        // An export always reads page 1 with a 5000-row cap and ignores Page; a normal view reads
        // 100 rows of the requested page. Rows past 5000 are not returned by an export.
        return await SupplierStatementReader.ReadAsync(db, snapshot, tenant.TenantId, business,
            request.SupplierId, request.From, request.To,
            request.All ? 1 : request.Page, request.All ? 5000 : 100, ct);
    }
}

/// One row of a supplier's account statement. Every row carries what it adds to
/// the amount owed and what it pays, and `Balance` is the running balance after it.
public sealed record SupplierStatementLineDto(Guid Id, long Sequence, DateTime OccurredAt, string Type, string DocumentType,
    Guid? DocumentId, string? DocumentNumber, string? SupplierReference, string PaymentSource,
    string PaymentMethodName, string? PaymentMethodNameAr, string? Notes,
    Guid BranchId, string BranchName, decimal Owed, decimal Paid, decimal Balance, string UserName);
