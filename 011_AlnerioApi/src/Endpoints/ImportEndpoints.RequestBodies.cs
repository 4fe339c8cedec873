/*
 * Declares three immutable positional records that pair revision numbers with cell edits, a store
 * id, or commit details.
 */
namespace Alnerio.Api.Endpoints;

/// <summary>
/// Action, TargetId and ConfirmUnit are nullable, so each may be left unset.
/// </summary>
public sealed record EditImportRowBody(
    int RowRevision,
    int DraftRevision,
    Dictionary<string, string> Cells,
    string? Action,
    Guid? TargetId,
    bool? ConfirmUnit);
public sealed record SetImportStoreBody(Guid StoreId, int DraftRevision);
public sealed record CommitImportBody(int Revision, string RequestId, string Mode);
