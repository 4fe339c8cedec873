/*
 * Pairs each audit log row with an optional display string worked out from its affected properties
 * and action, giving one Named per row in input order.
 */
namespace Alnerio.Application.Identity.Queries;

public sealed partial class AuditReferenceResolver
{
    public async Task<List<Named>> ResolveAsync(IEnumerable<AuditLogDto> source, CancellationToken ct)
    {
        // A List input is reused as is, and any other sequence is read once.
        List<AuditLogDto> all = source as List<AuditLogDto> ?? source.ToList();
        List<Named> named = new(all.Count);
        foreach (AuditLogDto row in all)
        {
            string? display = TryKeysFromAffected(row.AffectedProperties, row.Action);
            named.Add(new Named(row, display));
        }
        return named;
    }
}
