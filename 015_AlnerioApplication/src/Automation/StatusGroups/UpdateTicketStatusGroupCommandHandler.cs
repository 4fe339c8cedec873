using System.Threading;
using System.Threading.Tasks;
using Alnerio.Mediation;

namespace Alnerio.Application.Automation.StatusGroups;

/// <summary>
/// Updates a <see cref="clTicketStatusGroup"/> + its base mapping rule.
/// Optionally captures the count of held tickets the caller agreed to
/// release so the response can surface "Updated group, released N
/// held tickets to Escalated" in one go.
/// </summary>
public class UpdateTicketStatusGroupCommandHandler : IRequestHandler<UpdateTicketStatusGroupCommand, TicketStatusGroupDto>
{
    private TicketStatusGroupStore _store;

    public UpdateTicketStatusGroupCommandHandler(TicketStatusGroupStore store)
    {
        _store = store;
    }

    public Task<TicketStatusGroupDto> Handle(UpdateTicketStatusGroupCommand request, CancellationToken ct)
    {
        // The callback writes the held-ticket count back onto the request itself, so the count is
        // only available after the store invokes it; if it never fires, HeldTicketsAffected keeps
        // its incoming value.
        return _store.UpdateAsync(
            request.StatusGroupId,
            request.Group,
            ct,
            held => request.HeldTicketsAffected = held);
    }
}
