namespace Alnerio.Application.Automation.StatusGroups;

using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

/// <summary>
/// The status boards a given ticket type subscribes to: the money board
/// first, then the tenant's active boards. Without a type every active
/// board is returned; with one, only the boards that list the type.
/// </summary>
public class GetTicketStatusGroupsForTypeQueryHandler(ITenantDbContext db, ICurrentTenantService tenant)
  : IRequestHandler<GetTicketStatusGroupsForTypeQuery, List<TicketStatusGroupDto>> {

  public async Task<List<TicketStatusGroupDto>> Handle(GetTicketStatusGroupsForTypeQuery request, CancellationToken ct) {
    Guid tenantId = tenant.TenantId;
    Guid? typeId = request.TicketTypeId;

    var general = await MoneyGroup.LoadAsync(db, tenantId, ct);
    // A null type skips the link check and keeps every active board of the tenant.
    var groups = await TicketStatusQueries.LoadGroupsAsync(db,
      g => g.TenantId == tenantId && g.IsActive
        && (typeId == null
          || db.TicketStateGroupTicketTypes.Any(l => l.GroupId == g.Id && l.TicketTypeId == typeId)),
      true, ct);

    // The money board is loaded apart from the filter, so it always leads the list even when the
    // type links to no board or it is inactive.
    return [general, .. groups];
  }
}
