/*
 * Answers the business-day settings query by reading the current tenant's metadata without change
 * tracking and turning it into the settings DTO at the time provider's current UTC instant.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Domain.Identity.Entities;
using Microsoft.EntityFrameworkCore;
using Alnerio.Mediation;

namespace Alnerio.Application.Settings.Behaviour;

public class GetBusinessDaySettingsQueryHandler(ITenantDbContext db, ICurrentTenantService tenant, TimeProvider clock)
    : IRequestHandler<GetBusinessDaySettingsQuery, BusinessDaySettingsDto>
{
    public async Task<BusinessDaySettingsDto> Handle(GetBusinessDaySettingsQuery request, CancellationToken ct)
    {
        // A tenant with no metadata row yields null here, and ToDto then falls back to its default
        // zone and a zero cutoff.
        var meta = await db.TenantMetadata.AsNoTracking().FirstOrDefaultAsync(x => x.TenantId == tenant.TenantId, ct);
        return BusinessDaySettingsRules.ToDto(meta, clock.GetUtcNow().UtcDateTime);
    }
}
