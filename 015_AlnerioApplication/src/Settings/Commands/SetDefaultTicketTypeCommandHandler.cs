using System.Data;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Settings.Commands;

public class SetDefaultTicketTypeCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    ILogger<SetDefaultTicketTypeCommandHandler> logger)
    : IRequestHandler<SetDefaultTicketTypeCommand, Unit>
{
    public async Task<Unit> Handle(SetDefaultTicketTypeCommand request, CancellationToken ct)
    {
        // Only an active ticket type of this tenant may become default; an inactive or foreign id
        // throws NotFound before any row changes.
        var exists = await db.TicketTypes
            .AnyAsync(t => t.Id == request.Id
                        && t.TenantId == tenant.TenantId
                        && t.IsActive, ct);

        if (!exists)
            throw new NotFoundException("TicketType", request.Id);

        // Atomic flip — exactly one default at all times.
        //
        // ExecuteUpdateAsync is a bulk UPDATE and bypasses EF's change tracker,
        // so the two statements don't see EF's tracked state. We need both inside
        // a single Serializable transaction or two concurrent SetDefault calls
        // can briefly leave two rows tagged IsDefault=true (or zero).
        await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            // Clearing must run before setting, so the chosen row ends up true even when it was
            // already the default.
            await db.TicketTypes
                .Where(t => t.TenantId == tenant.TenantId && t.IsDefault)
                .ExecuteUpdateAsync(s => s.SetProperty(t => t.IsDefault, false), ct);

            // Tenant filter repeated here because the bulk update does not reuse the existence
            // check.
            await db.TicketTypes
                .Where(t => t.Id == request.Id && t.TenantId == tenant.TenantId)
                .ExecuteUpdateAsync(s => s.SetProperty(t => t.IsDefault, true), ct);

            await tx.CommitAsync(ct);

            logger.LogInformation("Ticket type {Id} set as default for tenant {TenantId}",
                request.Id, tenant.TenantId);
        }
        catch
        {
            // Undoes the clear if setting fails, so the tenant is not left without a default.
            await tx.RollbackAsync(ct);
            throw;
        }

        return Unit.Value;
    }
}
