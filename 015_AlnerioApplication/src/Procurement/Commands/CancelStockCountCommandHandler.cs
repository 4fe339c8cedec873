/*
 * Cancels one tenant's stock count. It loads the count with its lines, calls Cancel on the tracked
 * entity, checks the stored status inside a transaction, saves, and returns a DTO built by
 * StockCountDtoMapper.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Application.Procurement.Mapping;
using Alnerio.Domain.Common;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Commands;

/// <summary>
/// Handler for cancelling stock count.
/// Sets count status to Cancelled without adjusting stock levels.
/// </summary>
public class CancelStockCountCommandHandler : IRequestHandler<CancelStockCountCommand, StockCountDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<CancelStockCountCommandHandler> _logger;

    public CancelStockCountCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<CancelStockCountCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<StockCountDto> Handle(CancelStockCountCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Cancelling stock count {CountId}", request.StockCountId);

        // A count that is missing or belongs to another tenant gives NotFoundException.
        var count = await _db.StockCounts
            .Include(c => c.Lines)
            .FirstOrDefaultAsync(c =>
                c.Id == request.StockCountId &&
                c.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException("StockCount", request.StockCountId);

        // This changes only the tracked entity; nothing reaches the database until
        // SaveChangesAsync below.
        count.Cancel();

        await using var transaction = await StoreTransactions.BeginOrJoinAsync(_db, ct);

        // Writing Status to its own value changes no data; the returned row count shows whether
        // the stored status was InProgress or Submitted.
        var updated = await _db.StockCounts
            .Where(c => c.Id == count.Id &&
                        c.TenantId == _tenant.TenantId &&
                        (c.Status == "InProgress" || c.Status == "Submitted"))
            .ExecuteUpdateAsync(c => c.SetProperty(x => x.Status, x => x.Status), ct);

        // When no row matched, the stored status is read again; only Approved is rejected, and any
        // other status goes on to be saved.
        if (updated == 0 &&
            await _db.StockCounts.AsNoTracking().Where(c => c.Id == count.Id).Select(c => c.Status).FirstAsync(ct) == "Approved")
            throw new DomainException("COUNT_ALREADY_APPROVED", "Cannot cancel an approved count.");

        await _db.SaveChangesAsync(ct);
        // Commit runs only when BeginOrJoinAsync returned a transaction object.
        if (transaction != null)
            await transaction.CommitAsync(ct);

        return await StockCountDtoMapper.BuildDto(_db, count, ct);
    }
}
