using System.Collections.Generic;
using System.Linq;

namespace Alnerio.Application.Import;

// What persisting an edit produced, in the shape the response wants.
//
// `Evaluation` hangs each row's problems on that row. `Loaded` is every
// row's revision as this request found it — read from the tracked entities
// before they are overwritten. `Moved` is the set of rows the save wrote.
public sealed record ImportDraftSave(
    ImportEvaluation Evaluation,
    IReadOnlyList<Domain.Import.ImportDraftRow> Moved,
    IReadOnlyDictionary<Guid, int> Loaded)
{
    // The moved rows the caller may read, each with the revision it had
    // when loaded and the revision it has now. Rows on sheets the caller
    // is not allowed to read are not reported at all.
    public IReadOnlyList<ImportRowRevisionDto> RejudgedFor(
        ImportAccess access, Domain.Import.ImportDraftRow? edited = null)
    {
        // The filter runs before the edited row is added, so a row named as edited is reported
        // even when its sheet is not readable.
        var changed = Moved
            .Where(r => access.CanReadSheet(r.Sheet))
            .Select(r => new ImportRowRevisionDto(r.Id, LoadedOf(r), r.Revision))
            .ToList();

        // The edited row is always reported, first, unless it is already
        // in the list.
        if (edited is not null && !changed.Any(r => r.RowId == edited.Id))
        {
            // Inserted at index zero so the edited row leads the list; the rest keep the save's
            // order.
            changed.Insert(0, new ImportRowRevisionDto(edited.Id, LoadedOf(edited), edited.Revision));
        }

        // An empty list is a valid answer when nothing readable moved and no edited row was given.
        return changed;
    }

    // A row this request did not load reports revision zero.
    private int LoadedOf(Domain.Import.ImportDraftRow row)
        => Loaded.TryGetValue(row.Id, out var value) ? value : 0;
}
