/*
 * Request naming a host, answered with that host's list of print job messages.
 */
using Alnerio.Application.Printing.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Printing.Queries;

public record GetPendingJobsQuery(string HostId) : IRequest<List<PrintJobMessage>>;
