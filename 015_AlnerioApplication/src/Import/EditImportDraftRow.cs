using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Services;
using Alnerio.Domain.Import;
using Alnerio.Mediation;
using ValidationException = Alnerio.Application.Common.Exceptions.ValidationException;

namespace Alnerio.Application.Import;

/// <summary>The mapping between a persisted draft row and the evaluator's work shape.</summary>
/// <remarks>
/// Shared by the row editor and commit. Kept apart from their handlers so the shape gets a
/// unit test without a database.
/// </remarks>
public static class ImportDraftMapping
{
    /// <summary>The work shape a persisted row becomes for the rejudge step.</summary>
    public static ImportWorkRow ToWork(ImportDraftRow row) => new()
    {
        Id = row.Id,
        Sheet = row.Sheet,
        SourceRow = row.SourceRow,
        Cells = ImportDraftEvaluator.FromJson<Dictionary<string, string>>(row.CellsJson),
        Resolution = ImportDraftEvaluator.FromJson<ImportRowResolution>(row.ResolutionJson),
        Action = row.Action,
        Status = row.Status,
        Problems = ImportDraftEvaluator.FromJson<List<ImportProblem>>(row.ProblemsJson)!,
    };

    /// <summary>Writes a judged row back.</summary>
    public static bool Store(ImportDraftRow entity, ImportWorkRow work) => entity.Apply(
        ImportDraftEvaluator.ToJson(work.Cells),
        ImportDraftEvaluator.ToJson(work.Resolution),
        work.Action,
        work.Status,
        ImportDraftEvaluator.ToJson(work.Problems));
}

/// <summary>Changes what a draft row does to the warehouse, then judges the draft again.</summary>
/// <remarks>
/// The guards are the bulk commit's, because they are the same questions.
/// </remarks>
public sealed record EditImportDraftRowCommand(
    Guid DraftId,
    Guid RowId,
    int RowRevision,
    int DraftRevision,
    Dictionary<string, string>? Cells = null,
    string? Action = null,
    Guid? TargetId = null,
    bool? ConfirmUnit = null) : IRequest<ImportDraftRowDto>, IRequirePermission, IRequireAnyPermission
{
    /// <summary>
    /// The single permission and the any-of list are both declared; the pipeline behaviours decide
    /// how the two combine.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:create";
    IReadOnlyList<string> IRequireAnyPermission.AnyOfPermissions
        => ["catalog:create", "catalog:edit", "inventory:manage", "inventory:receive"];
}

/// <summary>The edit's shape, tested without the handler's dependencies.</summary>
public sealed class EditImportDraftRowCommandValidator : AbstractValidator<EditImportDraftRowCommand>
{
    /// <summary>Part of the wire contract: the UI's 422 carries it to the field.</summary>
    public const string RowActionField = "RowAction";

    public EditImportDraftRowCommandValidator()
    {
        // A null action leaves the row's current action in place, so only a given value is checked
        // against the three names.
        RuleFor(x => x.Action).Must(action => action is null or "create" or "update" or "skip")
            .WithErrorCode("IMPORT_ACTION_INVALID").OverridePropertyName(RowActionField);
        // Choosing a record needs an action to go with it.
        RuleFor(x => x.Action).Must((command, action) => command.TargetId is null || action is not null)
            .WithErrorCode("IMPORT_ACTION_INVALID").OverridePropertyName(RowActionField);

        // The bound every stored edit stays inside: an edit is a pasted cell, held to the same limit.
        RuleFor(x => x.Cells).Must(WithinCellBound)
            .WithErrorCode("IMPORT_CELL_TOO_LONG").WithMessage("A cell can hold at most {max} characters.");
    }

    private static bool WithinCellBound(EditImportDraftRowCommand command, Dictionary<string, string>? cells,
        FluentValidation.ValidationContext<EditImportDraftRowCommand> ctx)
    {
        // The limit is handed to the message as an argument and then tested on its own, so the two
        // 1000s must change together.
        ctx.MessageFormatter.AppendArgument("max", 1000);
        // A null cell value passes; an absent cells map means no cell edits at all, not an empty
        // row.
        return cells is null || cells.Values.All(v => v is null || v.Length <= 1000);
    }
}

/// <summary>Changes what a draft row does to the warehouse, then judges the draft again.</summary>
public sealed class EditImportDraftRowCommandHandler : IRequestHandler<EditImportDraftRowCommand, ImportDraftRowDto>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly IFeatureStatus _features;
    private readonly ImportDraftEditor _editor;
    private readonly TimeProvider _clock;

    public EditImportDraftRowCommandHandler(ITenantDbContext db, ICurrentTenantService tenant,
        IFeatureStatus features, ImportDraftEditor editor, TimeProvider clock)
    {
        _db = db;
        _tenant = tenant;
        _features = features;
        _editor = editor;
        _clock = clock;
    }

    /// <summary>
    /// Order matters: access, then staleness, then the target check, then the edit and a full
    /// rejudge; each refusal throws before anything is saved.
    /// </summary>
    public async Task<ImportDraftRowDto> Handle(EditImportDraftRowCommand request, CancellationToken ct)
    {
        var access = await ImportAccess.ForAsync(_tenant, _features, ct);
        // The row is found in the draft's own rows, so a row id from another draft reads as not
        // found rather than forbidden.
        var (draft, rows) = await _editor.LoadAsync(request.DraftId, access, ct);
        var entity = rows.FirstOrDefault(r => r.Id == request.RowId)
            ?? throw new NotFoundException(nameof(ImportDraftRow), request.RowId);

        // The guards are the commit's. The scope first.
        var viewer = access.ForDraft(draft, _tenant.UserId);
        // Scope is checked before the opening-only and read checks, so a sheet outside the
        // viewer's scope reports the scope code rather than a plainer refusal.
        if (viewer.SheetRefusal(entity.Sheet) is { } scopeCode)
            throw new ForbiddenException("You may not edit this section of the import.", scopeCode);
        // Someone who may only record opening quantities may neither create a product nor
        // edit any column beyond the opening ones.
        if (viewer.WritesOpeningOnly(entity.Sheet) && (request.Action == "create"
            || request.Cells?.Keys.Any(id => !ImportAccess.OpeningEditColumns.Contains(id)) == true))
            throw new ForbiddenException(
                "You may only record opening quantities for products the shop has.", "IMPORT_ROW_NEEDS_CATALOG");
        // Reading is checked after the write checks, so a viewer who may write a sheet but not
        // read it is still refused here.
        if (!viewer.CanReadSheet(entity.Sheet))
            throw new ForbiddenException("You may not read this section of the import.");

        // A committed row stays as it is, and a stale revision is refused: otherwise the last
        // save wins, quietly taking the other's work with it.
        ImportDraftEditor.EnsureNotCommitted(entity);
        // The revision check comes after the commit check, so a committed row reports as committed
        // even when its revision is stale.
        if (entity.Revision != request.RowRevision)
            throw new ConflictException("IMPORT_DRAFT_CHANGED", "This row changed. Reload it and try again.");

        // The whole draft in its work shape: the row is judged among its siblings.
        var rowsArray = rows.Select(ImportDraftMapping.ToWork).ToList();
        // The entry is taken from the work list itself, not rebuilt, so the edit below lands on
        // the row that SaveAsync judges and stores.
        var work = rowsArray.First(r => r.Id == entity.Id);

        // A chosen record must be the row's own match or one of its candidates.
        if (request.TargetId is { } target
            && (request.Action == "update" || entity.Sheet == "lot")
            && target != work.Resolution.TargetId && work.Resolution.Candidates?.Contains(target) != true)
            throw new ValidationException([new ValidationError(EditImportDraftRowCommandValidator.RowActionField,
                "This record is not one the row offered.", "IMPORT_ACTION_INVALID")]);

        // The uniqueness watches must stay scoped to the draft's store.
        var lookups = await ImportLookupsLoader.LoadAsync(_db, _tenant.TenantId, draft.StoreId, _clock, ct);
        // The edit is applied to the work shape only; the entity stays untouched until SaveAsync
        // writes the judged rows back.
        ImportDraftEvaluator.ApplyEdit(work, request.Cells, request.Action, request.TargetId, request.ConfirmUnit,
            lookups, viewer);
        // Saving judges the draft again, so clashes within the file are seen.
        var save = await _editor.SaveAsync(draft, rows, rowsArray, lookups, ct);

        // The DTO carries the row's revision as loaded; whether the save moved it is left to the
        // reader and the rejudge result.
        return ImportDraftReader.ToDto(work, entity.Revision, ImportColumns.Sheet(entity.Sheet),
            lookups, viewer, save.Evaluation.Changes) with { Rejudged = save.RejudgedFor(viewer, entity) };
    }
}
