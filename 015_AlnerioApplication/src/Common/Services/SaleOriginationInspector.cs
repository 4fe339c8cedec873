/*
 * Looks up when a ticket was created, reading only its CreatedAt value with a no-tracking query.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.POS.Aggregates;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics.CodeAnalysis;

namespace Alnerio.Application.Common.Services;

[ExcludeFromCodeCoverage]
public sealed class SaleOriginationInspector : ISaleOriginationInspector
{
    private readonly ITenantDbContext _db;

    public SaleOriginationInspector(ITenantDbContext db) => _db = db;

    public async Task<DateTime?> GetTicketCreatedAtUtcAsync(Guid ticketId, CancellationToken ct)
        => await _db.Tickets.AsNoTracking()
            .Where(t => t.Id == ticketId)
            .Select(t => (DateTime?)t.CreatedAt)
            .FirstOrDefaultAsync(ct);
}
