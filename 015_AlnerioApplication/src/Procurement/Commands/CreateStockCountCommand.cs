/*
 * Creates a stock count for a branch of the current tenant and returns it as a DTO. The branch is
 * checked first, outside any transaction. The store lookup, numbering and save then run under the
 * transaction returned by StoreTransactions.BeginOrJoinAsync. The handler commits and disposes
 * that transaction only when it is non-null.
 */
using System.Globalization;
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Application.Procurement.Mapping;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Commands;

public record CreateStockCountCommand(
    Guid BranchId,
    string CountType,
    string? Notes,
    Guid? StoreId = null) : IRequest<StockCountDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "procurement:manage";
}

public class CreateStockCountCommandHandler : IRequestHandler<CreateStockCountCommand, StockCountDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;
    private readonly ILogger<CreateStockCountCommandHandler> _logger;

    public CreateStockCountCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IBusinessCalendarProvider calendar,
        ILogger<CreateStockCountCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _calendar = calendar;
        _logger = logger;
    }

    public async Task<StockCountDto> Handle(CreateStockCountCommand request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Creating stock count for branch {BranchId} tenant {TenantId}",
            request.BranchId, _tenant.TenantId);

        // Validate branch
        var branchExists = await _db.Branches.AnyAsync(b =>
            b.Id == request.BranchId && b.TenantId == _tenant.TenantId, ct);

        // The lookup filters on tenant as well as id, so another tenant's branch throws the same
        // NotFoundException as an unknown id.
        if (!branchExists)
            throw new NotFoundException("Branch", request.BranchId);

        var tx = await StoreTransactions.BeginOrJoinAsync(_db, ct);
        try
        {
            var store = await StoreDirectory.ResolveForWriteAsync(
                _db,
                _tenant.TenantId,
                request.BranchId,
                request.StoreId,
                ct);

            // Generate count number using the tenant's business calendar.
            var today = (await _calendar.GetAsync(ct)).Today();
            var datePart = today.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            var prefix = $"SC-{datePart}-";
            
            // The count covers every branch and store of the tenant, so numbering restarts each
            // business day per tenant, not per branch. Example: if two counts today already start
            // with the prefix, the next number ends in -003.
            var sameDayCount = await _db.StockCounts.CountAsync(c =>
                c.TenantId == _tenant.TenantId &&
                c.CountNumber.StartsWith(prefix), ct);
            
            // D3 pads to at least three digits; a 1000th count that day gets "1000", which is
            // longer, not truncated.
            var countNumber = $"{prefix}{sameDayCount + 1:D3}";

            var stockCount = StockCount.Create(
                _tenant.TenantId,
                countNumber,
                store,
                request.CountType,
                _tenant.UserId,
                request.Notes);

            _db.StockCounts.Add(stockCount);
            await _db.SaveChangesAsync(ct);
            if (tx is not null) await tx.CommitAsync(ct);

            // The DTO is built after the commit, so a failure here leaves the saved count in
            // place.
            return await StockCountDtoMapper.BuildDto(_db, stockCount, ct);
        }
        finally
        {
            // Disposal sits in finally so the transaction is released even when saving or
            // committing throws.
            if (tx is not null) await tx.DisposeAsync();
        }
    }
}
