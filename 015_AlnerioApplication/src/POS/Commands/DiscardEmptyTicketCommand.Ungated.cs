/*
 * Defines the request to discard an empty ticket, answered with a TicketDto.
 */
using Alnerio.Mediation;
using Alnerio.Application.POS.DTOs;

namespace Alnerio.Application.POS.Commands;

public record DiscardEmptyTicketCommand(Guid TicketId) : IRequest<TicketDto>;
