/*
 * Answers a single-menu query by passing its id to the same read the create and update commands
 * return.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.Pricing;

public sealed class GetMenuQueryHandler(ITenantDbContext db)
    : IRequestHandler<GetMenuQuery, MenuDto>
{
    public Task<MenuDto> Handle(GetMenuQuery request, CancellationToken ct) =>
        MenuWriter.ReadAsync(db, request.Id, ct);
}
