/*
 * Defines a parameterless request whose response is a list of BranchDto.
 */
using Alnerio.Application.Identity.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Identity.Queries;

public record ListBranchesQuery : IRequest<List<BranchDto>>;
