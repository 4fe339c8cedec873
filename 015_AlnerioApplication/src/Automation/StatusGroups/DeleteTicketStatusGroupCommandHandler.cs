using System.Threading;
using System.Threading.Tasks;
using Alnerio.Mediation;

namespace Alnerio.Application.Automation.StatusGroups;

/// <summary>
/// Deletes a <see cref="clTicketStatusGroup"/> + its base mapping rule.
/// Tickets previously in the group keep whatever TicketStatus the
/// automation last assigned; future events no longer get mapped.
/// </summary>
public class DeleteTicketStatusGroupCommandHandler : IRequestHandler<DeleteTicketStatusGroupCommand, bool>
{
    private TicketStatusGroupStore _store;

    public DeleteTicketStatusGroupCommandHandler(TicketStatusGroupStore store)
    {
        _store = store;
    }

    public async Task<bool> Handle(DeleteTicketStatusGroupCommand request, CancellationToken ct)
    {
        // Any failure from the store propagates as an exception, so true means the delete call
        // completed. Tickets already mapped keep their status; only later events stop being
        // mapped.
        await _store.DeleteAsync(request.StatusGroupId, ct);
        return true;
    }
}
