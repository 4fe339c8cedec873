namespace Alnerio.Application.Import;

using Alnerio.Application.Common.Behaviors;
using Alnerio.Mediation;

/// <summary>
/// The import drafts. Open to any staff member who can view the catalog or inventory, or receive stock.
/// </summary>
public sealed record ListImportDraftsQuery : IRequest<List<ImportDraftListItemDto>>, IRequireAnyPermission
{
    /// <summary>
    /// The single permission is still required by the base interface; with the any-of list also
    /// present, catalog:view is only one of three that admit the caller.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:view";

    /// <summary>
    /// Holding any one of these is enough; the list mirrors the other draft queries so one reader
    /// is reachable by the same staff.
    /// </summary>
    IReadOnlyList<string> IRequireAnyPermission.AnyOfPermissions => ["catalog:view", "inventory:view", "inventory:receive"];
}

public sealed class ListImportDraftsQueryHandler : IRequestHandler<ListImportDraftsQuery, List<ImportDraftListItemDto>>
{
    private readonly ImportDraftReader _reader;

    public ListImportDraftsQueryHandler(ImportDraftReader reader) => _reader = reader;

    public Task<List<ImportDraftListItemDto>> Handle(ListImportDraftsQuery request, CancellationToken ct)
        => _reader.ListAsync(ct);
}
