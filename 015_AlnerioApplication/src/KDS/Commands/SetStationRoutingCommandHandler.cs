/*
 * Replaces the whole set of routing rules for one kitchen display station in the current tenant.
 * Handle loads the station and opens a transaction. On PostgreSQL it also takes a
 * transaction-scoped advisory lock keyed on the station's branch. It then deletes the station's
 * rules, calls EnsureNoConflictAsync, adds the new rules and commits. Any failure rolls the
 * transaction back, so the old rules stay in place. After commit, the stored rules are read back
 * and returned as DTOs.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.KDS.DTOs;
using Alnerio.Domain.KDS.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.KDS.Commands;

public class SetStationRoutingCommandHandler : Alnerio.Mediation.IRequestHandler<SetStationRoutingCommand, List<KdsStationRoutingDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<SetStationRoutingCommandHandler> _logger;
    /// <summary>
    /// Mixed by XOR into the first eight bytes of the branch GUID to form the advisory lock key.
    /// </summary>
    private const long RoutingLockSalt = 5423551464244335685L;

    public SetStationRoutingCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<SetStationRoutingCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// An empty Rules list deletes all of the station's rules, skips the conflict query and returns
    /// an empty list.
    /// </summary>
    public async Task<List<KdsStationRoutingDto>> Handle(SetStationRoutingCommand request, CancellationToken ct)
    {
        var tenantId = _tenant.TenantId;

        _logger.LogInformation(
            "Setting station routing for station {StationId}, tenant {TenantId}",
            request.StationId, tenantId);

        // Validate station exists
        var station = await _db.KdsStations
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == request.StationId && s.TenantId == tenantId, ct)
            ?? throw new NotFoundException(nameof(KdsStation), request.StationId);

        // Wrap delete + cross-station check + insert in a transaction so two
        // concurrent admin requests cannot both pass the conflict check and
        // produce conflicting routing rows. Without a DB-level unique
        // constraint on (tenant_id, category_id) / (tenant_id, product_id),
        // the transaction is the closest the handler gets to atomic
        // enforcement. Postgres serialises the second concurrent commit.
        var lockKey = unchecked(BitConverter.ToInt64(station.BranchId.ToByteArray(), 0) ^ RoutingLockSalt);
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            // The lock is keyed on the branch, not the station, because conflicts are checked
            // across a branch's stations. Two requests for different stations of one branch
            // therefore wait on each other until commit releases the lock. Other providers take no
            // lock.
            if (_db.Database.ProviderName == "Npgsql.EntityFrameworkCore.PostgreSQL")
            {
                await _db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock({0})", new object[] { lockKey }, ct);
            }

            // Deleting inside the transaction lets the rollback restore these rows if a later step
            // fails.
            await _db.KdsStationRoutings
                .Where(r => r.StationId == request.StationId && r.TenantId == tenantId)
                .ExecuteDeleteAsync(ct);

            // Runs after the delete and before any insert, so a conflict throws into the catch
            // below and the delete is undone.
            await EnsureNoConflictAsync(station, request.Rules, tenantId, ct);

            foreach (var ruleRequest in request.Rules)
            {
                // A rule without CategoryId is built as a product rule. The paired validator
                // requires exactly one id per rule.
                var routing = ruleRequest.CategoryId.HasValue
                    ? KdsStationRouting.ForCategory(tenantId, request.StationId, ruleRequest.CategoryId.Value)
                    : KdsStationRouting.ForProduct(tenantId, request.StationId, ruleRequest.ProductId!.Value);

                _db.KdsStationRoutings.Add(routing);
            }

            await _db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
        }
        catch
        {
            // The routing conflict exception also lands here, and it is rethrown after the
            // rollback.
            await transaction.RollbackAsync(ct);
            throw;
        }

        _logger.LogInformation(
            "Station routing set for station {StationId} with {RuleCount} rules",
            request.StationId, request.Rules.Count);

        return await _db.KdsStationRoutings
            .AsNoTracking()
            .Where(r => r.StationId == request.StationId && r.TenantId == tenantId)
            .Select(r => new KdsStationRoutingDto(r.Id, r.StationId, r.CategoryId, r.ProductId))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Looks up the first rule on a different active station of the same branch that targets a
    /// requested category or product. If one exists, it throws KDS_ROUTING_CONFLICT naming that
    /// station.
    /// </summary>
    private async Task EnsureNoConflictAsync(KdsStation station, List<RoutingRuleRequest> rules, Guid tenantId, CancellationToken ct)
    {
        var categoryIds = rules.Where(r => r.CategoryId.HasValue).Select(r => r.CategoryId!.Value).ToList();
        // A rule with both ids counts only as a category rule, the same choice Handle makes when
        // building entities.
        var productIds = rules
            .Where(r => r.CategoryId is null && r.ProductId.HasValue)
            .Select(r => r.ProductId!.Value)
            .ToList();
        // Nothing to compare, so the database is not queried.
        if (categoryIds.Count == 0 && productIds.Count == 0) return;

        // The join limits matches to active stations in this branch. A category routed to an
        // inactive station, or to a station in another branch, does not block the request.
        var existing = await _db.KdsStationRoutings
            .AsNoTracking()
            .Where(r => r.TenantId == tenantId && r.StationId != station.Id &&
                (r.CategoryId != null && categoryIds.Contains(r.CategoryId.Value) ||
                 r.ProductId != null && productIds.Contains(r.ProductId.Value)))
            .Join(_db.KdsStations.AsNoTracking().Where(s => s.BranchId == station.BranchId && s.IsActive),
                r => r.StationId, s => s.Id,
                (r, s) => new { s.Name, s.NameAr, r.CategoryId, r.ProductId })
            .FirstOrDefaultAsync(ct);

        // Details carries both the Name and NameAr of the blocking station for the caller.
        if (existing is not null)
            throw new Alnerio.Domain.Common.DomainException(
                "KDS_ROUTING_CONFLICT",
                $"This item is already routed to station '{existing.Name}'. Remove it there first.")
            { Details = new { ExistingStationNameAr = existing.NameAr, ExistingStationName = existing.Name } };
    }
}
