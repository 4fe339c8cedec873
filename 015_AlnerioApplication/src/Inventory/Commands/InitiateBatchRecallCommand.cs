/*
 * Records a recall for a lot number in the current tenant and alerts its administrators. The
 * handler finds that tenant's stock batches with quantity left whose lot, batch or origin batch
 * number matches, and totals them. It then creates a recall record and adds one notification for
 * each active user holding an Admin or Manager role. One SaveChangesAsync stores the recall and
 * the notifications together, and the saved recall is returned as a DTO.
 */
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Application.Notifications;

namespace Alnerio.Application.Inventory.Commands;

public record InitiateBatchRecallCommand(
    string LotNumber,
    string Reason
) : IRequest<BatchRecallDto>, IRequireFeature, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Explicit interface members, so these values are reachable only through IRequireFeature and
    /// IRequirePermission, not as public members of the record.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Pharmacy";
    string IRequirePermission.RequiredPermission => "pharmacy:manage";
}

public class InitiateBatchRecallCommandHandler : IRequestHandler<InitiateBatchRecallCommand, BatchRecallDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<InitiateBatchRecallCommandHandler> _logger;

    public InitiateBatchRecallCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<InitiateBatchRecallCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<BatchRecallDto> Handle(InitiateBatchRecallCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Initiating batch recall for lot number {LotNumber}", request.LotNumber);

        // The number is checked against three fields, so a batch matching on any one of them
        // counts; empty batches are left out, so no match gives a count of 0 and a quantity of 0.
        var affectedBatches = await _db.BatchStocks
            .Where(b => b.TenantId == _tenant.TenantId &&
                        (b.LotNumber == request.LotNumber ||
                         b.BatchNumber == request.LotNumber ||
                         b.OriginBatchNumber == request.LotNumber) &&
                        b.RemainingQuantity > 0)
            .ToListAsync(ct);

        var affectedBatchCount = affectedBatches.Count;
        var affectedQuantity = affectedBatches.Sum(b => b.RemainingQuantity);

        // Prefers an exact LotNumber match, then the oldest batch, with Id breaking ties: a
        // batch-number match made earlier loses to a lot match made later. With no batches the
        // manufacturer is null and the recall is still created.
        var manufacturerName = affectedBatches
            .OrderBy(b => b.LotNumber == request.LotNumber ? 0 : 1)
            .ThenBy(b => b.CreatedAt)
            .ThenBy(b => b.Id)
            .FirstOrDefault()?.ManufacturerName;

        var recall = BatchRecall.Create(
            _tenant.TenantId,
            request.LotNumber,
            manufacturerName,
            request.Reason,
            affectedBatchCount,
            affectedQuantity,
            _tenant.UserId
        );

        _db.BatchRecalls.Add(recall);

        // Role ids are loaded first so the profile query can filter with Contains; if neither role
        // exists, no notification is added.
        var adminManagerRoleIds = await _db.Roles
            .AsNoTracking()
            .Where(r => r.TenantId == _tenant.TenantId && (r.Name == "Admin" || r.Name == "Manager"))
            .Select(r => r.Id)
            .ToListAsync(ct);

        var admins = await _db.UserProfiles
            .AsNoTracking()
            .Where(up => up.TenantId == _tenant.TenantId && up.IsActive && up.RoleId != null && adminManagerRoleIds.Contains(up.RoleId.Value))
            .ToListAsync(ct);

        // Only the notification text is capped at 200 characters; the recall keeps the full
        // reason.
        var truncatedReason = request.Reason.Length > 200
            ? request.Reason.Substring(0, 200)
            : request.Reason;

        // Quantity uses invariant culture with at most three decimals, so 12.5000 becomes "12.5".
        var encodedMessage = LocalizedNotification.EncodeWithin(
            "batchRecall",
            new Dictionary<string, object>
            {
                ["lot"] = request.LotNumber,
                ["reason"] = truncatedReason,
                ["batches"] = affectedBatchCount,
                ["quantity"] = affectedQuantity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
            },
            textKey: "reason",
            maxMessageLength: 500);
        foreach (var admin in admins)
        {
            var notification = Alnerio.Domain.Common.Entities.Notification.Create(
                tenantId: _tenant.TenantId,
                userId: admin.Id,
                message: encodedMessage,
                severity: "error",
                source: "BatchRecall"
            );
            _db.Notifications.Add(notification);
        }

        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Batch recall {RecallId} initiated for lot {LotNumber}: {BatchCount} batches, {TotalQty} units",
            recall.Id, request.LotNumber, affectedBatchCount, affectedQuantity);

        // The DTO is built from the recall entity as created rather than from the request values.
        return new BatchRecallDto(
            recall.Id, recall.LotNumber, recall.ManufacturerName, recall.Reason,
            recall.Status, recall.AffectedBatchCount, recall.AffectedQuantity,
            recall.InitiatedByUserId, recall.InitiatedAt);
    }
}
