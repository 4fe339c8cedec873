using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common.SharedKernel;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Suppliers;

/// <summary>
/// One payable supplier as the Pay dialog's picker shows it — the id, the two names, and the balance in pounds.
/// </summary>
public sealed record PayableSupplierDto(Guid Id, string NameAr, string NameEn, decimal Balance);

/// <summary>
/// Query — the suppliers the picker offers under suppliers:pay: the tenant's active suppliers and those with a
/// non-zero balance, at most <see cref="ListPayableSuppliersQueryHandler.Limit"/> of them, the ones with a balance
/// first and by name within that.
/// </summary>
public sealed record ListPayableSuppliersQuery : IRequest<List<PayableSupplierDto>>, IRequirePermission
{
    /// <summary>
    /// The same permission string as PaySupplierCommand gates this query, so anyone allowed to pay
    /// can also see the suppliers the picker offers.
    /// </summary>
    string? IRequirePermission.RequiredPermission => "suppliers:pay";
}

/// <summary>
/// Handler — a plain tenant-filtered, untracked SELECT of the handful of columns the picker reads.
/// </summary>
public sealed class ListPayableSuppliersQueryHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    ILogger<ListPayableSuppliersQueryHandler> logger)
    : IRequestHandler<ListPayableSuppliersQuery, List<PayableSupplierDto>>
{
    /// <summary>
    /// How many suppliers the handler returns at most, so the picker renders a bounded list.
    /// </summary>
    public const int Limit = 500;

    public async Task<List<PayableSupplierDto>> Handle(ListPayableSuppliersQuery request, CancellationToken ct)
    {
        // Tenant scoping is applied here explicitly. A supplier that is inactive but still carries
        // a balance stays payable, so an old debt can be settled after deactivation.
        var rows = await db.Suppliers.AsNoTracking()
            .Where(s => s.TenantId == tenant.TenantId
                && (s.IsActive || s.CurrentBalance != 0))
            // Suppliers with an open balance first; the name breaks the tie, so equal-ranked suppliers come back
            // in a stable order.
            .OrderBy(s => s.CurrentBalance == 0 ? 1 : 0)
            .ThenBy(s => s.NameAr)
            .Take(Limit + 1)
            .Select(s => new
            {
                s.Id,
                s.NameAr,
                s.NameEn,
                s.CurrentBalance,
            })
            .ToListAsync(ct);

        // CurrentBalance is stored in piasters and the DTO carries pounds. Piasters.ToEgp does the
        // conversion after the query, so the SQL sort and filter still work on the raw stored
        // column.
        var all = rows.Select(s =>
            new PayableSupplierDto(s.Id, s.NameAr, s.NameEn, Piasters.ToEgp(s.CurrentBalance))).ToList();
        // Fetching Limit + 1 rows costs one extra row and shows whether the cap was reached. For
        // example, 501 rows means there are more than 500 payable suppliers, while exactly 500
        // returns them all without a warning.
        if (all.Count <= Limit) return all;

        // The ordering above put the suppliers with a balance first, so the cut is the settled tail; the warning
        // lets a supplier missing from the picker be traced back to the cap.
        logger.LogWarning(
            "The payable-supplier picker for tenant {TenantId} has more than {Limit} suppliers; the ones past it with no balance, by name, are not listed",
            tenant.TenantId, Limit);
        // Only the last row, the 501st, is dropped here.
        return all.Take(Limit).ToList();
    }
}
