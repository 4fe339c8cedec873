using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Settings.Queries;

/// <summary>
/// Get a single ticket type by id with its required-entities detail.
/// </summary>
public record GetTicketTypeQuery(Guid Id) : IRequest<TicketTypeDto?>;

/// <summary>
/// Reads one ticket type for the current tenant only. Tracking is off because the entity is mapped
/// to a DTO and never saved.
/// </summary>
public class GetTicketTypeQueryHandler : IRequestHandler<GetTicketTypeQuery, TicketTypeDto?>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public GetTicketTypeQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<TicketTypeDto?> Handle(GetTicketTypeQuery request, CancellationToken ct)
    {
        // Project RequiredEntityTypes via the Entity Framework Include so the
        // single fetch returns the child rows. Without this the junction rows are
        // invisible to the read DTO and every ticket type would look unrestricted
        // even when configured as restricted, which is what this feature exists
        // to prevent.
        var entity = await _db.TicketTypes
            .AsNoTracking()
            .Include(t => t.RequiredEntityTypes)
            .FirstOrDefaultAsync(t => t.Id == request.Id && t.TenantId == _tenant.TenantId, ct);

        // A null result covers both a missing id and an id owned by another tenant, so callers
        // cannot tell the two apart and no other tenant's data is exposed.
        return entity is null
            ? null
            : new TicketTypeDto(
                entity.Id,
                entity.Code,
                entity.NameAr,
                entity.NameEn,
                entity.Color,
                entity.Icon,
                entity.ScheduledAtMode,
                entity.RequiresCustomer,
                entity.RequiresAddress,
                entity.DefaultPrintTemplateId,
                entity.TicketNumeratorId,
                entity.IsDefault,
                entity.IsActive,
                entity.SortOrder,
                entity.CreatedAt,
                entity.RequiredEntityTypeIds,
                entity.RequiredEntitiesMode);
    }
}
