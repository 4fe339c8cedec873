using Microsoft.EntityFrameworkCore;

using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.POS.Entities;

namespace Alnerio.Application.POS.Services;

/// <summary>
/// Lit le lien d'un ticket vers son EntityInstance : selon le type si le contexte
/// est connu (un ticket peut porter plusieurs liens post-v27, ex. une table ET un
/// vehicule sur un drive-thru), sinon le lien canonique des tickets pre-v27.
/// </summary>
public static class TicketEntityLinkLookup
{
    public static async Task<TicketEntityLink?> FindOfTypeAsync(
        ITenantDbContext db, Guid ticketId, Guid entityTypeId, CancellationToken ct)
    {
        // Matches typed links of this type, plus untyped links whose instance has this type.
        var links = await db.TicketEntityLinks
            .Where(l => l.TicketId == ticketId
                && (l.EntityTypeId == entityTypeId
                    || (l.EntityTypeId == null && db.EntityInstances.Any(i =>
                        i.Id == l.EntityId && i.EntityTypeId == entityTypeId))))
            .ToListAsync(ct);

        // A typed link always wins over an untyped one; among untyped links the lowest Id is taken
        // so the result is stable. Returns null when neither exists.
        return links.FirstOrDefault(l => l.EntityTypeId == entityTypeId)
               ?? links.OrderBy(l => l.Id).FirstOrDefault();
    }
}
