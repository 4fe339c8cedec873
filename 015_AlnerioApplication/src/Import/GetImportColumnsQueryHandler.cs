/*
 * Validates the requested import kind, throwing a DomainException unless it is "setup", then
 * returns the fixed column manifest.
 */
using Alnerio.Mediation;

namespace Alnerio.Application.Import;

public sealed class GetImportColumnsQueryHandler : IRequestHandler<GetImportColumnsQuery, ImportColumnsDto>
{
    public Task<ImportColumnsDto> Handle(GetImportColumnsQuery request, CancellationToken ct)
    {
        ImportKinds.Ensure(request.Kind);
        return Task.FromResult(ImportColumnsDto.Current());
    }
}
