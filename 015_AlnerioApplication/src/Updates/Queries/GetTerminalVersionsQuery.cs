using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Identity.Services;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Updates.Queries;

/// Versão declarada de cada terminal do tenant — leitura fraca
/// (<c>AsNoTracking</c>).
public sealed record GetTerminalVersionsQuery : IRequest<List<TerminalVersionDto>>, IRequirePermission
{
    /// <summary>
    /// Only callers holding the "updates:manage" permission can run this query.
    /// </summary>
    string IRequirePermission.RequiredPermission => "updates:manage";
}
