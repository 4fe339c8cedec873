/*
 * Builds a new scale barcode rule for the current tenant from the command fields, timestamped with
 * the injected clock's UTC time. It then runs the shared prefix check, adds the rule, saves it and
 * returns it as a DTO.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.ScaleBarcodes;

public sealed class CreateScaleBarcodeRuleCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    TimeProvider clock)
    : IRequestHandler<CreateScaleBarcodeRuleCommand, ScaleBarcodeRuleDto>
{
    public async Task<ScaleBarcodeRuleDto> Handle(CreateScaleBarcodeRuleCommand request, CancellationToken ct)
    {
        var rule = ScaleBarcodeRule.Create(
            tenant.TenantId,
            request.Name,
            request.Prefix,
            request.CodeLength,
            request.ValueKind,
            request.ValueLength,
            request.ValueDecimals,
            request.SortOrder,
            clock.GetUtcNow().UtcDateTime);

        // The check uses the entity's Prefix rather than the raw request value, and passes null
        // where the update handler passes the rule's Id. It runs before Add and SaveChangesAsync,
        // so an exception from it leaves nothing staged or saved.
        await ScaleBarcodeRuleMapping.EnsurePrefixFreeAsync(db, tenant.TenantId, rule.Prefix, null, ct);

        db.ScaleBarcodeRules.Add(rule);
        await db.SaveChangesAsync(ct);
        return ScaleBarcodeRuleMapping.ToDto(rule);
    }
}
