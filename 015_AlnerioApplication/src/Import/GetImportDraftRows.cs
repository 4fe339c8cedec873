/*
 * Fetches one page of a draft's rows for a named sheet, optionally only its problem rows, after
 * bringing the paging values into range and handing them to the shared draft reader.
 */
namespace Alnerio.Application.Import;

using Alnerio.Application.Common.Behaviors;
using Alnerio.Mediation;

/// <summary>One page of a sheet's rows, already trimmed to what the mapping can use.</summary>
public sealed record GetImportDraftRowsQuery(Guid Id, string Sheet, bool ProblemsOnly, int Page, int PageSize)
    : IRequest<ImportDraftRowsDto>, IRequireAnyPermission
{
    string IRequirePermission.RequiredPermission => "catalog:view";

    IReadOnlyList<string> IRequireAnyPermission.AnyOfPermissions => ["catalog:view", "inventory:view", "inventory:receive"];
}

public sealed class GetImportDraftRowsQueryHandler : IRequestHandler<GetImportDraftRowsQuery, ImportDraftRowsDto>
{
    private readonly ImportDraftReader _reader;

    public GetImportDraftRowsQueryHandler(ImportDraftReader reader) => _reader = reader;

    /// <summary>
    /// A page below 1 becomes 1 and the size is clamped to 1 through 100, so page 0 with size 500
    /// reads page 1 with 100 rows.
    /// </summary>
    public Task<ImportDraftRowsDto> Handle(GetImportDraftRowsQuery request, CancellationToken ct)
        => _reader.GetRowsAsync(
            request.Id,
            request.Sheet,
            request.ProblemsOnly,
            Math.Max(1, request.Page),
            Math.Clamp(request.PageSize, 1, 100),
            ct);
}
