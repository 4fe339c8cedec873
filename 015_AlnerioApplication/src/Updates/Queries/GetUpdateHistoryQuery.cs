/*
 * Returns one page of update history for callers with updates:manage, optionally filtered by
 * outcome. It defaults to page 1 with 25 rows.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Mediation;

namespace Alnerio.Application.Updates.Queries;

public sealed record GetUpdateHistoryQuery(int Page = 1, int PageSize = 25, string? Outcome = null)
    : IRequest<UpdateHistoryPageDto>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "updates:manage";
}

public sealed class GetUpdateHistoryQueryHandler(IUpdateCenter center)
    : IRequestHandler<GetUpdateHistoryQuery, UpdateHistoryPageDto>
{
    /// <summary>
    /// Page is raised to at least 1 and page size held to 1–100. Page 0 with PageSize 500 asks for
    /// page 1 of 100 rows. Outcome passes through as given, null included.
    /// </summary>
    public Task<UpdateHistoryPageDto> Handle(GetUpdateHistoryQuery request, CancellationToken ct)
        => Task.FromResult(center.History(
            Math.Max(1, request.Page), Math.Clamp(request.PageSize, 1, 100), request.Outcome));
}
