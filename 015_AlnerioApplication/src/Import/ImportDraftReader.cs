using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Retention;
using Alnerio.Application.Common.Services;
using Alnerio.Domain.Import;
using Alnerio.Domain.Inventory.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Alnerio.Application.Import;

/// <summary>Reads a draft back for the surface that shows it.</summary>
public sealed class ImportDraftReader(
	ITenantDbContext db,
	ICurrentTenantService tenant,
	IFeatureStatus features,
	TimeProvider clock,
	IConfiguration config
)
{
	/// <summary>Whole days left before an open draft is cleared, or none.</summary>
	private int? ExpiresInDays(string status, DateTime updatedAt)
	{
		var days = DataRetention.Resolve(config).ImportDraftDays;
		// A retention of zero or less means drafts are never cleared, so no countdown is shown.
		if (status != "Draft" || days <= 0)
			return null;

		// Ceiling counts a part day as a whole one: 2.1 days left shows as 3. An overdue draft
		// reads 0 rather than a negative count, and only an open draft with a positive retention
		// setting gets a figure at all.
		var left = (updatedAt.AddDays(days) - clock.GetUtcNow().UtcDateTime).TotalDays;
		return Math.Max(0, (int)Math.Ceiling(left));
	}

	public async Task<ImportDraft> FindAsync(
		Guid id,
		ImportAccess access,
		CancellationToken ct
	)
	{
		// The tenant filter is applied here as well as by id, so an id from another tenant is
		// simply not found.
		var draft = await db.ImportDrafts.AsNoTracking()
			.FirstOrDefaultAsync(d => d.Id == id && d.TenantId == tenant.TenantId, ct);

		// Someone who may only work their own imports does not learn that
		// another's exists.
		if (draft is null
			|| access.OwnDraftsOnly && draft.CreatedByUserId != tenant.UserId)
			throw new NotFoundException(nameof(ImportDraft), id);

		return draft;
	}

	/// <summary>The draft with everything the front needs to draw it.</summary>
	private async Task<(
		ImportDraft Draft,
		List<ImportWorkRow> Rows,
		ImportLookups Lookups,
		ImportAccess Access,
		ImportChangeSet? Changes
	)> LoadAsync(Guid id, CancellationToken ct)
	{
		// Access is resolved before the draft is found, because the own-drafts-only rule decides
		// whether the draft exists for this person.
		var granted = await ImportAccess.ForAsync(tenant, features, ct);
		var draft = await FindAsync(id, granted, ct);

		// What this person may see of the workbook at all. A draft entirely behind
		// another role shows nothing but that it exists.
		var access = granted.ForDraft(draft, tenant.UserId);

		// Rows come back ordered by sheet, then source row, so every later pass sees the workbook
		// in spreadsheet order.
		var rows = (await db.ImportDraftRows.AsNoTracking()
			    .Where(r => r.DraftId == id && r.TenantId == tenant.TenantId)
			    .OrderBy(r => r.Sheet)
			    .ThenBy(r => r.SourceRow)
			    .ToListAsync(ct))
		.Select(ImportDraftMapping.ToWork)
		.ToList();

		var lookups = await ImportLookupsLoader.LoadAsync(
			db, tenant.TenantId, draft.StoreId, clock, ct
		);

		// The consequences are built from the working workbook alone, so a half
		// reviewed draft shows the plan of what is sound. There is nothing to plan
		// off a finished draft, which kept its own outcomes.
		var changes = draft.Status == "Draft"
			? ImportDraftEvaluator.Evaluate(rows, lookups, ImportEvaluationMode.Review)
			.Changes
			: null;

		return (draft, rows, lookups, access, changes);
	}

	public async Task<ImportDraftDto> GetAsync(Guid id, CancellationToken ct)
	{
		var (draft, rows, lookups, access, _) = await LoadAsync(id, ct);
		var mine = draft.CreatedByUserId == tenant.UserId;
		var sheets = rows.Select(r => r.Sheet).Distinct().ToList();

		// The creator always gets their own draft back; anyone else needs at least one readable
		// sheet among the rows present.
		if (!mine && !sheets.Any(access.CanReadSheet))
			throw new ForbiddenException(
				"This import holds no section you may read."
			);

		// Counts below are taken over readable rows only, while the last figure reports how many
		// rows were withheld.
		var readable = rows.Where(r => access.CanReadSheet(r.Sheet)).ToList();
		var hiddenBySheet = ImportColumns.All
			.ToDictionary(s => s.Key, s => HiddenColumns(s, access));

		bool Writable(ImportWorkRow r)
			=> r.Status == "ready" && LaneRefusal(r, lookups, access) is null;

		// A row counted as a problem may be ready: a lane refusal turns it into one, the same way
		// ToDto does for the row view.
		var summary = new ImportDraftSummaryDto(
			readable.Count(r => Writable(r) && r.Action == "create"),
			readable.Count(r => Writable(r) && r.Action == "update"),
			readable.Count(r => r.Status == "skipped"),
			readable.Count(r =>
				r.Status == "problem" && ShowsProblem(r, hiddenBySheet[r.Sheet], true)
				|| r.Status is "ready" or "problem"
				&& LaneRefusal(r, lookups, access) is not null
			),
			readable.Count(r => r.Status == "committed"),
			rows.Count - readable.Count
		);

		var sheetDtos = ImportColumns.All
			.Select(s => new ImportDraftSheetDto(
				s.Key,
				rows.Count(r => r.Sheet == s.Key),
				access.CanReadSheet(s.Key),
				access.SheetRefusal(s.Key),
				access.ReadsOpeningOnly(s.Key) ? ImportAccess.OpeningReadColumns : null,
				access.WritesOpeningOnly(s.Key) ? ImportAccess.OpeningEditColumns : null,
				access.WritesOpeningOnly(s.Key),
				IgnoredOf(s, rows)
			))
			.ToList();

		// The selection is drawn from every open row, readable or not, so rows held back by a
		// dependency in a hidden section still count.
		var selection = ImportCommitSelection.Of(
			rows.Where(r => r.IsOpen), lookups, access
		);

		// The first reason commit would refuse: a section, then a row, then
		// rows held back in a section this person cannot read.
		var refusal = sheets
			.Select(access.SheetRefusal)
			.FirstOrDefault(r => r is not null)
			?? rows
				.Where(r => r.IsLive)
				.Select(r => access.RowRefusal(r, lookups))
				.FirstOrDefault(r => r is not null)
			?? (selection.Held.Any(r => !access.CanReadSheet(r.Sheet))
				? "IMPORT_COMMIT_HAS_PROBLEMS"
				: null);

		// Only the creator or someone refused by no section may commit; a single refusing section
		// closes it to anyone else.
		var mayCommit = mine || sheets.All(s => access.SheetRefusal(s) is null);
		// Marked only when nothing at all can be written and something is held, so a partial
		// commit is not reported as held.
		var held = !selection.Write.Any() && selection.Held.Any()
			? "IMPORT_HELD_BY_DEPENDENCY"
			: null;

		// A store missing from this tenant leaves the name empty rather than failing the view.
		var storeName = await db.Stores.AsNoTracking()
			.Where(s => s.Id == draft.StoreId && s.TenantId == tenant.TenantId)
			.Select(s => s.Name)
			.FirstOrDefaultAsync(ct) ?? string.Empty;

		// The consequences are rebuilt from the readable part of the write selection, not taken
		// from LoadAsync, so hidden rows never add to the figures.
		return new ImportDraftDto(
			draft.Id,
			draft.FileName,
			draft.Status,
			draft.Revision,
			draft.BranchId,
			draft.StoreId,
			draft.CreatedAt,
			draft.UpdatedAt,
			mine,
			summary,
			sheetDtos,
			Consequences(
				selection.Write.Where(r => access.CanReadSheet(r.Sheet)).ToList(),
				lookups,
				access,
				storeName
			),
			refusal,
			mayCommit,
			held,
			ExpiresInDays(draft.Status, draft.UpdatedAt)
		);
	}

	/// <summary>
	/// What committing would create and change, before anything is written.
	/// </summary>
	/// <remarks>
	/// Built from the draft alone, so reviewing changes nothing. Amounts of
	/// stock are shown only to someone who reads stock.
	/// </remarks>
	private static ImportConsequencesDto Consequences(
		List<ImportWorkRow> rows,
		ImportLookups lookups,
		ImportAccess access,
		string storeName
	)
	{
		var changes = ImportChangeSet.Build(rows, lookups);
		var stock = access.ReadsOwnStock;

		// New items are counted from three sources, plain items, products that create an item and
		// lot groups that do so, and only for someone who reads stock.
		var createdItems = stock
			? changes.Items.Count(i => !i.ExistingId.HasValue)
				+ changes.Products.Count(p => p.CreatesItem)
				+ changes.LotGroups.Count(g => g.CreatesItem)
			: 0;
		// Updates to existing items are counted whether or not stock is readable.
		var updatedItems = changes.Items.Count(i => i.ExistingId.HasValue);
		var replacedRecipes = changes.Recipes.Count(r =>
			r.Dish.ExistingId is { } dish
			&& lookups.Index.Product(dish)?.HasRecipe == true
		);

		var value = 0m;
		var unpriced = 0;
		// Openings with a zero or negative quantity add neither value nor an unpriced count.
		foreach (var opening in changes.Openings.Where(o => o.BaseQuantity > 0m))
		{
			// Value is quantity times cost in base units: 4 units at 2.5 come to 10.
			value += opening.BaseQuantity * opening.BaseCost;
			if (opening.BaseCost == 0m)
				unpriced++;
		}

		var lots = 0;
		var expired = 0;
		foreach (var lot in changes.LotGroups.SelectMany(g => g.Lots))
		{
			lots++;
			// Every lot adds to the value and the lot count, whatever its quantity, unlike
			// openings.
			value += lot.BaseQuantity * lot.BaseCost;
			if (lot.BaseCost == 0m)
				unpriced++;
			if (lot.Expired)
				expired++;
		}

		return new ImportConsequencesDto(
			storeName,
			changes.NewCategories,
			createdItems,
			updatedItems,
			replacedRecipes,
			stock ? value : null,
			stock ? unpriced : 0,
			stock ? lots : 0,
			stock ? expired : 0
		);
	}

	/// <summary>
	/// The rows of one sheet in spreadsheet order, or only those with a problem
	/// this person can read. One sheet at a time keeps a large workbook
	/// cheap to redraw; the page moves over the rows of that sheet alone.
	/// A revision per row is attached so an edit can name the wording it saw.
	/// </summary>
	public async Task<ImportDraftRowsDto> GetRowsAsync(
		Guid id,
		string sheet,
		bool problemsOnly,
		int page,
		int pageSize,
		CancellationToken ct
	)
	{
		// The fifth value is the change set LoadAsync built; it is null for a finished draft.
		var (draft, all, lookups, access, saved) = await LoadAsync(id, ct);

		// Someone outside a sheet asks for its name and nothing else. A row's
		// text is never a fact about a section it cannot read.
		if (!access.CanReadSheet(sheet))
			throw new ForbiddenException(
				"You may not read this section of the import."
			);

		// Revisions are read straight from storage because the working rows do not carry them; a
		// row missing here gets the default of zero.
		var revisions = await db.ImportDraftRows.AsNoTracking()
			.Where(r => r.DraftId == id && r.TenantId == tenant.TenantId)
			.ToDictionaryAsync(r => r.Id, r => r.Revision, ct);

		var definition = ImportColumns.Sheet(sheet);
		var hidden = HiddenColumns(definition, access);

		// An open problem in an area this person may not read is not their
		// fact about the row. Left in, it marks a row they cannot fix and
		// puts it up the queue they came to work from.
		var rows = all
			.Where(r =>
				r.Sheet == sheet
				&& (
					!problemsOnly
					|| ShowsProblem(r, hidden)
					|| LaneRefusal(r, lookups, access) is not null
				)
			)
			.OrderBy(r => r.SourceRow)
			.ToList();

		// The consequences of the committable rows, already computed when the
		// draft was loaded. A finished draft has none, and the reviewed result
		// on each row is the same fact.
		var changes = saved ?? ImportChangeSet.Build(all, lookups);
		// Page numbers start at 1; page 1 skips nothing. The total returned is the filtered count
		// for this sheet, not the whole draft.
		return new ImportDraftRowsDto(
			rows
				.Skip((page - 1) * pageSize)
				.Take(pageSize)
				.Select(r => ToDto(
					r,
					revisions.GetValueOrDefault(r.Id),
					definition,
					lookups,
					access,
					changes
				))
				.ToList(),
			rows.Count,
			page,
			pageSize,
			draft.Revision
		);
	}

	/// <summary>The columns of a sheet this person may not see.</summary>
	private static HashSet<string> HiddenColumns(
		ImportSheet sheet,
		ImportAccess access
	)
		=> sheet.Columns
			.Where(c => !access.ShowsCell(sheet.Key, c))
			.Select(c => c.Id)
			.ToHashSet();

	/// <summary>The columns set aside on some row of the sheet, in the sheet's order.</summary>
	private static IReadOnlyList<string>? IgnoredOf(
		ImportSheet sheet,
		IEnumerable<ImportWorkRow> rows
	)
	{
		// The same column may be ignored on many rows; the set keeps one of each.
		var ignored = rows
			.Where(r => r.Sheet == sheet.Key)
			.SelectMany(r => r.Resolution.IgnoredColumns ?? [])
			.ToHashSet();

		// Null rather than an empty list means nothing was set aside on this sheet.
		return ignored.Count == 0
			? null
			: sheet.Columns.Select(c => c.Id).Where(ignored.Contains).ToList();
	}

	/// <summary>
	/// The refusal commit itself meets on a live row of a section this person
	/// may only write opening stock to.
	/// </summary>
	public static string? LaneRefusal(
		ImportWorkRow row,
		ImportLookups lookups,
		ImportAccess access
	)
	{
		// The assignment inside the condition runs only when the first two tests pass, so catalog
		// stays null otherwise.
		string? catalog = null;
		var live = row.IsLive
			&& access.WritesOpeningOnly(row.Sheet)
			&& (catalog = access.RowRefusal(row, lookups)) is not null;

		// Only these two refusals are reported as lane refusals; any other refusal on the row is
		// left to other paths.
		return live && catalog is "IMPORT_ROW_NEEDS_CATALOG"
			or "IMPORT_QUANTITY_NOT_POSITIVE"
			? catalog
			: null;
	}

	/// <summary>
	/// True when the row has a problem this person can read.
	/// With blockingOnly, warnings do not count.
	/// </summary>
	private static bool ShowsProblem(
		ImportWorkRow row,
		HashSet<string> hidden,
		bool blockingOnly = false
	) => row.Problems.Any(p =>
		!hidden.Contains(p.ColumnId) && (!blockingOnly || !p.Warning)
	);

	public static ImportDraftRowDto ToDto(
		ImportWorkRow r,
		int revision,
		ImportSheet sheet,
		ImportLookups lookups,
		ImportAccess access,
		ImportChangeSet changes
	)
	{
		// Cells and problems in hidden columns are dropped, so a hidden value never reaches the
		// front through either.
		var hidden = HiddenColumns(sheet, access);
		var cells = r.Cells
			.Where(c => !hidden.Contains(c.Key))
			.ToDictionary(c => c.Key, c => c.Value);

		// Something only commit can find out is marked here rather than left
		// on the row as a fact about it, or committing the reviewed file finds
		// a problem nobody was shown.
		var problems = r.Problems
			.Where(p => !hidden.Contains(p.ColumnId))
			.Select(p => new ImportProblemDto(p.ColumnId, p.Code, p.Values, p.Warning))
			.ToList();
		var status = r.Status;

		var lane = LaneRefusal(r, lookups, access);
		if (lane is not null)
		{
			// The lane refusal is pinned to the column that would resolve it: quantity for a
			// non-positive quantity, the name otherwise.
			problems.Add(new ImportProblemDto(
				lane == "IMPORT_QUANTITY_NOT_POSITIVE"
					? "product.openingQuantity"
					: "product.nameAr",
				lane,
				null,
				false
			));
			status = "problem";
		}

		// Someone who may only read opening stock on this sheet is sent no planned changes.
		var edits = !access.ReadsOpeningOnly(sheet.Key);
		var candidates = (r.Resolution.Candidates ?? [])
			.Select(id => Candidate(id, sheet, lookups))
			.ToList();
		var target = r.Resolution.TargetId is { } targetId
			? Candidate(targetId, sheet, lookups)
			: null;

		// The quantity in base units, for someone who reads stock.
		decimal? quantity = null;
		decimal? factor = null;
		decimal? buyCost = null;
		LookupUnit? unit = null;
		if (access.ReadsOwnStock)
			if (sheet.Key == "recipe")
			{
				var line = changes.LineOf(r.Id);
				quantity = line?.BaseQuantity;
				unit = line?.BaseUnitId is { } unitId
					? lookups.UnitById(unitId)
					: null;
			}
			else if (sheet.Key == "lot")
			{
				// A lot row with no lot in the change set leaves quantity, unit, factor and cost
				// empty.
				if (changes.LotOf(r.Id) is (var g, var lot))
				{
					quantity = lot.BaseQuantity;
					unit = lookups.UnitById(g.BaseUnitId);
					// Factor and buying cost are sent only when the purchase unit differs from the
					// base unit.
					if (lot.Factor != 1m)
					{
						factor = lot.Factor;
						buyCost = lot.BaseCost;
					}
				}
			}
			else
				if (ImportChangeSet.OpeningOf(r, lookups) is { } opening)
			{
				quantity = opening.BaseQuantity;
				unit = lookups.UnitById(opening.BaseUnitId);
				if (opening.Factor != 1m)
				{
					factor = opening.Factor;
					buyCost = opening.BaseCost;
				}
			}

		return new ImportDraftRowDto(
			r.Id,
			r.Sheet,
			r.SourceRow,
			cells,
			r.Action,
			status,
			revision,
			problems,
			r.Resolution.TargetId,
			target,
			candidates,
			edits
				? ImportChangeSet.ChangesOf(r, lookups)
				.Where(c => !hidden.Contains(c.ColumnId))
				.ToList()
				: [],
			r.Resolution.FromRecipe,
			r.Resolution.FromRecipe && !r.Resolution.UnitConfirmed,
			quantity,
			unit?.NameAr,
			unit?.Name,
			sheet.Key == "recipe"
				&& r.Resolution.TargetId is { } dish
				&& lookups.Index.Product(dish)?.HasRecipe == true,
			factor,
			buyCost
		);
	}

	/// <summary>The choice for an identifier, in the section's own catalog.</summary>
	private static ImportCandidateDto Candidate(
		Guid id,
		ImportSheet sheet,
		ImportLookups lookups
	)
	{
		// Outside the ingredient sheet a product match wins; otherwise the item catalog is asked,
		// and an unknown id yields empty names.
		if (sheet.Key != "ingredient"
			&& lookups.Index.Product(id) is { } recipe)
			return new ImportCandidateDto(id, recipe.NameAr, recipe.NameEn);

		var item = lookups.Index.Item(id);
		return new ImportCandidateDto(id, item?.NameAr ?? string.Empty, item?.NameEn ?? string.Empty);
	}

	/// <summary>
	/// The imports still in draft for this tenant, the latest first.
	/// </summary>
	/// <remarks>
	/// Another person's import is listed only where at least one of its
	/// uncommitted rows lies in a section this person may read.
	/// </remarks>
	public async Task<List<ImportDraftListItemDto>> ListAsync(CancellationToken ct)
	{
		var access = await ImportAccess.ForAsync(tenant, features, ct);
		var me = tenant.UserId;
		var ownOnly = access.OwnDraftsOnly;

		// Someone who may only work their own imports sees no one else's.
		var drafts = await db.ImportDrafts.AsNoTracking()
			.Where(d =>
				d.TenantId == tenant.TenantId
				&& d.Status == "Draft"
			)
			.Where(d => !ownOnly || d.CreatedByUserId == me)
			.OrderByDescending(d => d.UpdatedAt)
			.Select(d => new
			{
				d.Id,
				d.FileName,
				d.UpdatedAt,
				d.CreatedByUserId
			})
			.ToListAsync(ct);
		var ids = drafts.Select(d => d.Id).ToList();

		// Row counts are grouped in the database, so only one number per draft, sheet and status
		// is loaded.
		var all = await db.ImportDraftRows.AsNoTracking()
			.Where(r =>
				r.TenantId == tenant.TenantId
				&& ids.Contains(r.DraftId)
				&& r.Status != "committed"
			)
			.GroupBy(r => new { r.DraftId, r.Sheet, r.Status })
			.Select(g => new { g.Key.DraftId, g.Key.Sheet, g.Key.Status, Count = g.Count() })
			.ToListAsync(ct);

		// Each draft gets its own access copy, since ownership changes what may be read.
		var accessOf = drafts.ToDictionary(
			d => d.Id,
			d => access with { OwnsDraft = d.CreatedByUserId == me }
		);

		// Problem rows are filtered in memory because their problems are stored as JSON.
		var problems = (await db.ImportDraftRows.AsNoTracking()
				.Where(r =>
					r.TenantId == tenant.TenantId
					&& ids.Contains(r.DraftId)
					&& r.Status == "problem"
				)
			.Select(r => new { r.DraftId, r.Sheet, r.ProblemsJson })
			.ToListAsync(ct))
			.Where(r =>
			{
				// A problem counts only where this person may read it.
				var of = accessOf[r.DraftId];
				if (of is null || !of.CanReadSheet(r.Sheet))
					return false;

				var hidden = HiddenColumns(ImportColumns.Sheet(r.Sheet), of);
				return ImportDraftEvaluator
					.FromJson<List<ImportProblem>>(r.ProblemsJson)
					.Any(p => !p.Warning && !hidden.Contains(p.ColumnId));
			})
			.GroupBy(r => r.DraftId)
			.ToDictionary(g => g.Key, g => g.Count());

		var items = new List<ImportDraftListItemDto>();
		foreach (var d in drafts)
		{
			var rows = all.Where(r => r.DraftId == d.Id).ToList();
			var mine = d.CreatedByUserId == me;
			var readable = rows
				.Where(r => accessOf[d.Id].CanReadSheet(r.Sheet))
				.ToList();

			// The creator always sees their own draft listed, even when none of its sheets are
			// readable.
			if (!mine && readable.Count == 0)
				continue;

			items.Add(new ImportDraftListItemDto(
				d.Id,
				d.FileName,
				d.UpdatedAt,
				mine,
				readable.Sum(r => r.Count),
				problems.GetValueOrDefault(d.Id),
				ExpiresInDays(
					"Draft",
					d.UpdatedAt
				),
				// Open to this person when it is theirs, or when no section
				// of it refuses them.
				mine
				|| rows.All(r => accessOf[d.Id]
					.SheetRefusal(r.Sheet) is null)
			));
		}

		return items;
	}
}
