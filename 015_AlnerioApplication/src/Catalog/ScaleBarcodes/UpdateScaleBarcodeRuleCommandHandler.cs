/*
 * Loads one scale barcode rule of the current tenant and applies the command's fields through the
 * entity's Update method, timestamped with the clock's UTC time. Active rules then go through the
 * shared prefix check before the tracked change is saved and returned as a DTO.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.ScaleBarcodes;

public sealed class UpdateScaleBarcodeRuleCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    TimeProvider clock)
    : IRequestHandler<UpdateScaleBarcodeRuleCommand, ScaleBarcodeRuleDto>
{
    public async Task<ScaleBarcodeRuleDto> Handle(UpdateScaleBarcodeRuleCommand request, CancellationToken ct)
    {
        // Matching on TenantId as well as Id means a rule owned by another tenant throws the same
        // NotFoundException as an Id that does not exist.
        var rule = await db.ScaleBarcodeRules
            .FirstOrDefaultAsync(r => r.Id == request.Id && r.TenantId == tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(Alnerio.Domain.Catalog.ScaleBarcodeRule), request.Id);

        rule.Update(
            request.Name,
            request.Prefix,
            request.CodeLength,
            request.ValueKind,
            request.ValueLength,
            request.ValueDecimals,
            request.SortOrder,
            clock.GetUtcNow().UtcDateTime);

        // Inactive rules skip the prefix check. Active ones pass their own Id, where the create
        // handler passes null.
        if (rule.IsActive)
            await ScaleBarcodeRuleMapping.EnsurePrefixFreeAsync(db, tenant.TenantId, rule.Prefix, rule.Id, ct);

        // The entity was loaded with tracking, so this saves the changes made by Update without
        // any explicit Attach or Update call on the set.
        await db.SaveChangesAsync(ct);
        return ScaleBarcodeRuleMapping.ToDto(rule);
    }
}
