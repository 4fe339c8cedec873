/*
 * Returns one import draft by its id, passing the id straight to the shared draft reader; the
 * query carries the catalog or inventory permissions that may read it.
 */
namespace Alnerio.Application.Import;

using Alnerio.Application.Common.Behaviors;
using Alnerio.Mediation;

/// <summary>One imported file: the mapping the client was shown and how its products will be matched.</summary>
public sealed record GetImportDraftQuery(Guid Id) : IRequest<ImportDraftDto>, IRequireAnyPermission
{
    /// <summary>
    /// Implemented explicitly because the any-of permission interface extends this
    /// single-permission one, so both members must be supplied.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:view";

    IReadOnlyList<string> IRequireAnyPermission.AnyOfPermissions => ["catalog:view", "inventory:view", "inventory:receive"];
}

public sealed class GetImportDraftQueryHandler : IRequestHandler<GetImportDraftQuery, ImportDraftDto>
{
    private readonly ImportDraftReader _reader;

    public GetImportDraftQueryHandler(ImportDraftReader reader) => _reader = reader;

    public Task<ImportDraftDto> Handle(GetImportDraftQuery request, CancellationToken ct)
        => _reader.GetAsync(request.Id, ct);
}
