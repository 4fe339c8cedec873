/*
 * Returns the update center's overview to callers with updates:manage. The overview is read
 * synchronously and wrapped in a completed task, so the token is not used.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Mediation;

namespace Alnerio.Application.Updates.Queries;

public sealed record GetUpdateOverviewQuery : IRequest<UpdateOverviewDto>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "updates:manage";
}

public sealed class GetUpdateOverviewQueryHandler(IUpdateCenter center)
    : IRequestHandler<GetUpdateOverviewQuery, UpdateOverviewDto>
{
    public Task<UpdateOverviewDto> Handle(GetUpdateOverviewQuery request, CancellationToken ct)
        => Task.FromResult(center.Overview());
}
