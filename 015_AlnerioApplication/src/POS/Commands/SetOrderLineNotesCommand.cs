using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Commands;

/// <summary>
/// The cook's note on a line — the one instruction that happens less than the others. Only the note; the
/// choices that change the cost go through <see cref="SetOrderLineRecipeCommand"/>, which resolves and
/// prices them rather than taking their word for it.
///
/// Authorised as a ticket edit: a note changes what the kitchen makes, no more than a modifier does.
/// </summary>
public record SetOrderLineNotesCommand(Guid TicketId, Guid OrderLineId, string? Notes)
    : IRequest<TicketDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// A note is gated by the same permission as sending and other ticket edits.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:create_ticket";
}
