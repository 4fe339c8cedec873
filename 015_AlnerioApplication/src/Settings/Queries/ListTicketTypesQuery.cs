/*
 * Requests the list of ticket type DTOs; IncludeInactive defaults to false.
 */
using System.Collections.Generic;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Settings.Queries;

public record ListTicketTypesQuery(bool IncludeInactive = false) : IRequest<List<TicketTypeDto>>;
