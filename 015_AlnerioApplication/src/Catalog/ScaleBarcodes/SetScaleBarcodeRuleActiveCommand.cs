using System;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.ScaleBarcodes;

/// <summary>
/// Toggles a rule's <c>IsActive</c> without the full re-save the edit command does. When
/// activating, the prefix must stay free of the rest of the set; the rule itself is
/// excluded from that check.
/// </summary>
// The request record (settings:manage, audited) is declared in ScaleBarcodeCommands.cs.

/// <summary>
/// Handles both directions of the toggle and returns the rule as saved.
/// </summary>
public sealed class SetScaleBarcodeRuleActiveCommandHandler
    : IRequestHandler<SetScaleBarcodeRuleActiveCommand, ScaleBarcodeRuleDto>
{
    private readonly ICurrentTenantService tenant;
    private readonly ITenantDbContext db;
    private readonly TimeProvider clock;

    public SetScaleBarcodeRuleActiveCommandHandler(
        ICurrentTenantService tenant, ITenantDbContext db, TimeProvider clock)
    {
        this.tenant = tenant;
        this.db = db;
        this.clock = clock;
    }

    public async Task<ScaleBarcodeRuleDto> Handle(SetScaleBarcodeRuleActiveCommand request, CancellationToken ct)
    {
        // Filtering by tenant as well as id makes another tenant's rule look missing, so the
        // caller gets not-found rather than a change.
        var item = await db.ScaleBarcodeRules.FirstOrDefaultAsync(
            r => r.Id == request.Id && r.TenantId == tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(ScaleBarcodeRule), request.Id);

        // The prefix check runs only on an inactive-to-active change; deactivating, or re-sending
        // true for an active rule, skips it so an existing clash cannot block the call.
        if (request.IsActive && !item.IsActive)
        {
            await ScaleBarcodeRuleMapping.EnsurePrefixFreeAsync(
                db, tenant.TenantId, item.Prefix, self: item.Id, ct);
        }

        // The timestamp comes from the injected TimeProvider, so tests can fix the clock.
        item.SetActive(request.IsActive, clock.GetUtcNow().UtcDateTime);

        // Changes persist only here; if the prefix check throws, nothing is saved.
        await db.SaveChangesAsync(ct);
        return ScaleBarcodeRuleMapping.ToDto(item);
    }
}
